namespace Oblatix.ManicTime.Server.Mailing.EmailReport;

/// <summary>
/// An email report as kept in the global settings under "emailReports"; recipients are user ids.
/// </summary>
public record EmailReport(string Id, string Name, int[] Recipients);
