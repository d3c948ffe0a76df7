using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings;

/// <summary>
/// The mailing flag ("mailing.enabled") and the email reports ("emailReports") of the settings.
/// </summary>
public class EmailReportsSettings(IGlobalAppSettingsSnapshot snapshot)
{
    public bool MailingEnabled { get; } = snapshot.Get<bool>("mailing.enabled");

    public IEnumerable<EmailReport> MailReports { get; } = snapshot.Get<EmailReport[]>("emailReports") ?? [];
}
