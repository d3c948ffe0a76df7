using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// An email report for the UI, with its recipients' e-mails and a one-line summary of them.
/// </summary>
public record EmailReportModel(string Id, string Name, string[] Recipients, string RecipientsDisplay)
{
    /// <summary>
    /// Recipients that are no user with an e-mail are left out; a report left with no recipient
    /// gives null.
    /// </summary>
    public static EmailReportModel? FromEmailReport(EmailReport report, Dictionary<int, string> userEmailsById, string recipientsDisplayTranslation)
    {
        var recipients = report.Recipients.Select(userEmailsById.GetValueOrDefault).WhereNotNull().ToArray();
        if (recipients.Length == 0)
            return null;

        var display = recipients.Length == 1
            ? recipients[0]
            : recipientsDisplayTranslation.Replace("{recipient}", recipients[0]).Replace("{noOfOtherRecipients}", (recipients.Length - 1).ToString());
        return new EmailReportModel(report.Id, report.Name, recipients, display);
    }
}
