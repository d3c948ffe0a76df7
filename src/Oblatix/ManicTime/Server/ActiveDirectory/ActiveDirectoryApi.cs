using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// Active Directory access; registered on Windows only. Nothing here calls a member of it yet.
/// </summary>
public interface IActiveDirectoryApi;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi;
