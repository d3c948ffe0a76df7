using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Mailing.EmailReport;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Work hours that differ from the usual ones, for the listed users and the users of its zones
/// (zone name -> user ids). Values the server does not read are kept as they are.
/// </summary>
public record CustomWorkTime(int[] Users, Dictionary<string, int[]> Zones)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Other { get; init; }
}

public static class UserSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";
    private const string EmailReportsKey = "emailReports";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTime>>(CustomWorkTimeKey) ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater settings, List<CustomWorkTime> customWorkTime) =>
        settings.Set(CustomWorkTimeKey, customWorkTime);

    /// <summary>
    /// Takes the user out of the recipients of the e-mail reports (global settings); the change is
    /// written with the updater's commit.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater settings, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = settings.Global.Get<EmailReport[]>(EmailReportsKey);
        var changed = reports?.Where(a => a.Recipients?.Contains(userId) == true).ToArray() ?? [];
        if (changed.Length == 0)
            return;

        settings.Global.Set(EmailReportsKey, reports.Select(a => a with { Recipients = a.Recipients?.Where(b => b != userId).ToArray() }));
        foreach (var report in changed)
            logger.LogInformation("User {UserId} removed from the recipients of the e-mail report {Report}.", userId, report.Name);
    }
}
