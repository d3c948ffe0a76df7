using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the primary team update once after a delay; a newer schedule replaces a pending one.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater updater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private CancellationTokenSource _pending;
    private Task _run = Task.CompletedTask;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            // Cancels the pending run. A run already updating sees the cancellation through its
            // token.
            _pending?.Cancel();
            _pending = new CancellationTokenSource();
            // _run tracks only the newest run.
            _run = RunAsync(delay, _pending.Token);
        }
    }

    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            _pending?.Cancel();
            // RunAsync catches every exception, so the returned task never faults and is safe to
            // await on shutdown.
            return _run;
        }
    }

    private async Task RunAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during the delay or the update ends quietly. Other errors are logged,
            // never thrown.
            await Task.Delay(delay, cancellationToken);
            await updater.UpdateAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.LogError(e, "The primary team update failed.");
        }
    }
}
