using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver(
    IObservable<TeamSaved> teamSavedObservable,
    PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
{
    private IDisposable? _subscription;
    
    /// <summary>
    /// Calling Start again while subscribed does nothing, so there is never a second subscription.
    /// </summary>
    public void Start()
    {
        if (_subscription != null)
            return;

        // Each save asks the scheduler for a run after 1 second. Handling happens on the task
        // pool, off the thread that publishes the save.
        _subscription = teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ => { primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)); });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
