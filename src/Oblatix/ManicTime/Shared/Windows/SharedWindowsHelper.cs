namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the process runs in (the machine name off a domain).
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
