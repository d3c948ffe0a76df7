/*
 * Serves the admin screen for screenshot settings under ui-api/screenshotsSettings. Reading and
 * saving both need a signed-in caller who holds the EditScreenshotsSettings operation. The GET
 * reads its values from a global settings snapshot. When authentication is OpenIdConnect, it
 * withholds the keep-days and directory values, and saves are ignored. A save opens a global-scope
 * updater, writes either a full settings record or only the enabled flag, and then commits.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        // The values come from a snapshot taken for this request, not from the snapshot injected
        // into the constructor.
        IGlobalAppSettingsSnapshot appSettingsSnapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        ScreenshotsSettings screenshotsSettings = appSettingsSnapshot.GetScreenshotsSettings();

        // Only non-OpenIdConnect setups expose KeepDays and Dir. Under OpenIdConnect both come
        // back null, while Enabled is still returned.
        bool isScreenshotInDatabase = appSettingsSnapshot.AuthenticationType() != "OpenIdConnect";

        return new ScreenshotsSettingsViewModel
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = isScreenshotInDatabase ? screenshotsSettings.KeepDays : null,
            Dir = isScreenshotInDatabase ? screenshotsSettings.Dir : null
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled,
        string path,
        bool isPathDefault,
        int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // Unlike the GET, this check reads the snapshot injected into the constructor. Under
        // OpenIdConnect the request returns without saving anything, and the caller gets no error.
        bool isScreenshotInDatabase = _appSettingsSnapshot.AuthenticationType() != "OpenIdConnect";
        if (!isScreenshotInDatabase)
        {
            return;
        }

        if (screenshotsEnabled)
        {
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            // When the default path is chosen, the directory is passed as null and the given path
            // is dropped. A null daysLimitValue is passed through as it is.
            updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null! : path, null, daysLimitValue, true));
            await updater.CommitAsync(CancellationToken.None);
        }
        else
        {
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            // Disabling writes only the enabled flag, through its own setter, rather than a new
            // settings record.
            updater.SetScreenshotsEnabled(screenshotsEnabled);
            await updater.CommitAsync(CancellationToken.None);
        }
    }
}
