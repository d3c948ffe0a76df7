namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditTimelines,
    EditScreenshotsSettings,
    CreateSetup,
    EditEmailReportsSettings,
    ViewUsers,
}

/// <summary>
/// The operations granted to the signed-in user by the server roles they are in.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new([]);

    public IReadOnlySet<Operation> Operations { get; } = operations.ToHashSet();

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new OperationNotAuthorizedException(operation);
    }
}

/// <summary>
/// Answered with 403 Forbidden.
/// </summary>
public class OperationNotAuthorizedException(Operation operation) : Exception($"Operation {operation} is not allowed.");

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    Oblatix.ManicTime.Shared.Users.ServerUser User { get; }
}
