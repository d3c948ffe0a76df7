namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Started when the host starts and stopped when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public class StartupServiceStartResult
{
    public static readonly StartupServiceStartResult Default = new();
}
