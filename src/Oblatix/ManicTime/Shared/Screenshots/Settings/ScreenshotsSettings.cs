using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot storage settings; a null Dir means the default folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, string ThumbnailsDir, int? KeepDays, bool StoreInDatabase);

/// <summary>
/// The screenshot settings are kept in the global settings under "screenshots".
/// </summary>
public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, true);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set(Key, settings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Set(Key + ".enabled", enabled);
}
