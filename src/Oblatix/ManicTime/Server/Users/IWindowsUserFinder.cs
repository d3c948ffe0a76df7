namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    /// <summary>
    /// UserService passes a stored UserKey here as the security identifier.
    /// </summary>
    WindowsUser FindBySecurityId(string securityIdentifier);
}
