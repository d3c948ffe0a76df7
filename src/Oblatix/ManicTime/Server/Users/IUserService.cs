using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    /// <summary>
    /// Maps each user id to the operations the current user may perform on that user.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);
}
