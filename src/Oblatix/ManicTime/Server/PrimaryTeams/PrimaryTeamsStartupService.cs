using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService(
    PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
    PrimaryTeamSavedObserver primaryTeamSavedObserver) : IStartupService
{
    /// <summary>
    /// The first update is scheduled 10 seconds after start, and team saves are watched from then
    /// on.
    /// </summary>
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        primaryTeamSavedObserver.Start();
        return Task.FromResult(StartupServiceStartResult.Default);
    }

    /// <summary>
    /// The observer stops first, so no new schedule request arrives while the scheduler is
    /// stopping.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        primaryTeamSavedObserver.Stop();
        await primaryTeamUpdaterScheduler.StopAsync();
    }
}
