using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Reports.Diagnostics;

/// <summary>
/// What is known of a screenshot a user's client took.
/// </summary>
public record ScreenshotDiagnostics(int Id, string UserId);

public class ScreenshotsDiagnosticsService(JsonStore store)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        store.Update<ScreenshotDiagnostics>("screenshotsDiagnostics", screenshots => screenshots.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}
