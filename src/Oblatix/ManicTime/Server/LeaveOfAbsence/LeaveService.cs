using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A leave of absence taken by a user.
/// </summary>
public record Leave(int Id, int UserId);

public class LeaveService(JsonStore store)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        store.Update<Leave>("leaves", leaves => leaves.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
