using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The leave a user is allowed in a year.
/// </summary>
public record AnnualLeave(int Id, AnnualLeaveUser User);

public record AnnualLeaveUser(int UserId);

public class AnnualLeaveDatabase(JsonStore store)
{
    /// <summary>
    /// The store key shared by reads and deletes.
    /// </summary>
    private const string Name = "annualLeaves";

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(store.Read<AnnualLeave>(Name));

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        // Deleting an id that is not there changes nothing.
        store.Update<AnnualLeave>(Name, annualLeaves => annualLeaves.RemoveAll(a => a.Id == id));
        return Task.CompletedTask;
    }
}
