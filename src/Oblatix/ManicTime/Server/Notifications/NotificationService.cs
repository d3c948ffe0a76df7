using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// A notification waiting for a user.
/// </summary>
public record Notification(int Id, int UserId);

public class NotificationService(JsonStore store)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        // Removes every notification of the user. A user with none is not an error.
        store.Update<Notification>("notifications", notifications => notifications.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
