/*
 * Supplies the email reports administration page with everything it shows at once: whether mailing
 * is enabled, every configured report as a UI model, and the users and teams for the recipient
 * picker. After the same permission check as the single-report handler, it fetches the picker
 * data. It then reads one settings snapshot and converts that snapshot's reports through
 * EmailReportModelFactory.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Authenticated)]
public record GetMailingSettingsRequest : IRequest<GetMailingSettingsResponse>;

public record GetMailingSettingsResponse(bool MailingEnabled, EmailReportModel[] MailReports, UserPickerModel UserPickerData);

public class GetMailingSettingsRequestHandler : IRequestHandler<GetMailingSettingsRequest, GetMailingSettingsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly UserPickerUsersAndTeamsProvider _userPickerUsersAndTeamsProvider;
    private readonly EmailReportModelFactory _emailReportModelFactory;

    public GetMailingSettingsRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, UserPickerUsersAndTeamsProvider userPickerUsersAndTeamsProvider, EmailReportModelFactory emailReportModelFactory)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userPickerUsersAndTeamsProvider = userPickerUsersAndTeamsProvider;
        _emailReportModelFactory = emailReportModelFactory;
    }

    public async Task<GetMailingSettingsResponse> Handle(GetMailingSettingsRequest request, CancellationToken cancellationToken)
    {
        // The permission check comes before the user picker data and the settings are loaded.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);
        var userPickerData = await _userPickerUsersAndTeamsProvider.Get(cancellationToken).ConfigureAwait(false);
        // MailingEnabled and MailReports in the response both come from this one snapshot, so they
        // describe the same settings state.
        var mailingSettings = new EmailReportsSettings(_appSettings.GetSnapshot(null, false));
        // The factory loads all users again for its email lookup, separately from the user picker
        // data fetched above.
        var models = await _emailReportModelFactory.CreateModelsAsync(mailingSettings.MailReports, cancellationToken);
        return new GetMailingSettingsResponse(mailingSettings.MailingEnabled, models, userPickerData);
    }
}
