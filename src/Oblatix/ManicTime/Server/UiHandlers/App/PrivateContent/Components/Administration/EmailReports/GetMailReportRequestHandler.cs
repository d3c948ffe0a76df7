/*
 * Serves one email report, chosen by id, to the administration UI. The handler checks that the
 * caller may edit email report settings and reads the current report definitions from the global
 * app settings. It converts all of them through EmailReportModelFactory and returns the one whose
 * Id matches the request.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Authenticated)]
public record GetMailReportRequest(string MailReportId) : IRequest<GetMailReportResponse>;

public record GetMailReportResponse(EmailReportModel? EmailReport);

public class GetMailReportRequestHandler : IRequestHandler<GetMailReportRequest, GetMailReportResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly EmailReportModelFactory _emailReportModelFactory;

    public GetMailReportRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, EmailReportModelFactory emailReportModelFactory)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _emailReportModelFactory = emailReportModelFactory;
    }

    public async Task<GetMailReportResponse> Handle(GetMailReportRequest request, CancellationToken cancellationToken)
    {
        // The permission check runs before any settings or user data are loaded.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);
        var mailingSettings = new EmailReportsSettings(_appSettings.GetSnapshot(null, false));
        // Every configured report is converted, including the user lookup and translation fetch,
        // even though only one is returned.
        var models = await _emailReportModelFactory.CreateModelsAsync(mailingSettings.MailReports, cancellationToken);

        // SingleOrDefault yields a null EmailReport when no model matches, and throws
        // InvalidOperationException if more than one model has the requested id.
        return new GetMailReportResponse(models.SingleOrDefault(a => a.Id == request.MailReportId));
    }
}
