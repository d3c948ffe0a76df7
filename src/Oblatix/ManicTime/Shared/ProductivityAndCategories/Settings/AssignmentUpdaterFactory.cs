using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// An automatic category assignment, for one user or (ForUserId null) for everyone.
/// </summary>
public record Assignment(int Id, int? ForUserId);

public class AssignmentUpdaterFactory(JsonStore store)
{
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(store));
}

/// <summary>
/// Collects deletions and applies them together on commit.
/// </summary>
public class AssignmentUpdater(JsonStore store) : IDisposable
{
    private readonly List<Predicate<Assignment>> _deletions = [];

    public void DeleteAll() => _deletions.Add(_ => true);

    public void DeleteRange(Predicate<Assignment> predicate) => _deletions.Add(predicate);

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        store.Update<Assignment>("assignments", assignments => _deletions.ForEach(a => assignments.RemoveAll(a)));
        _deletions.Clear();
        return Task.CompletedTask;
    }

    public void Dispose() => _deletions.Clear();
}
