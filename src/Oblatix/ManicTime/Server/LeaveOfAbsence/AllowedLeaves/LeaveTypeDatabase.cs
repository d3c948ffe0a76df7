using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record LeaveType(int Id, string Name);

public class LeaveTypeDatabase(JsonStore store)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Empties the whole "leaveTypes" list. The token is not observed.
        store.Update<LeaveType>("leaveTypes", leaveTypes => leaveTypes.Clear());
        return Task.CompletedTask;
    }
}
