using System;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        DeploymentFileDto output = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // Get passes the stored content through after AssertNotNull, whereas Post builds a default
        // object when nothing is stored.
        output.AssertNotNull();

        return output;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }


            var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
            if (appSettingsSnapshot.AuthenticationType() == "ManicTime")
            {
                // check if user is part of ManicTime user database
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (users.Length == 0)
                {
                    // user has not been created yet, bail
                    return ClientValidStatus.Invalid;
                }

                // SingleOrDefault picks the one record without a LockSecret; if every record has
                // one, the result is MissingLicense. If more than one record lacks a LockSecret,
                // SingleOrDefault throws, and the catch turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user == null ? ClientValidStatus.MissingLicense : ClientValidStatus.Valid;
            }

            var userSplit = clientUsername.Split('\\');
            if (userSplit.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            if (!updateClientPassword)
            {
                // The password has not been changed, so we get the current password from the database in order to preserve it.
                DeploymentFileDto? dto = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                dto.AssertNotNull();
                // If the stored Server section or its password is null, null is passed on to
                // credential validation.
                clientPassword = dto?.Server?.Password;
            }

            return CheckWindowsUser(userSplit[0], userSplit[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // This header makes browsers save the response as a file named
        // ManicTimeTrackerSettings.json.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        DeploymentFileDto? settings = _globalAppSettings.GetSnapshot().GetDeploymentContent();

        // When nothing is stored, an empty DTO is used, so the steps below can fill in Server and
        // Url.
        settings ??= new DeploymentFileDto();

        if (settings.Server == null)
        {
            settings.Server = new ClientSettingsServerDto();
        }

        if (settings.Server.Url == null)
        {
            settings.Server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        // Every downloaded file gets _override set to "forbid", whatever value was stored.
        settings._override = "forbid";

        // Properties are camel-cased and indented, and null values are left out, so unset fields
        // do not appear in the file.
        return Json(settings, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string? password)
    {
        // A domain equal to this machine's name, compared without regard to case, is checked
        // against local accounts. Any other name is treated as a domain.
        ContextType domainContext = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;

        try
        {
            using var adContext = new PrincipalContext(domainContext, domain);
            return adContext.ValidateCredentials(user, password);
        }
        catch (Exception e)
        {
            // An error while opening or querying the context is logged and counted as invalid
            // credentials.
            _logger.LogError(e, "Error checking Windows user {user}", user);
        }

        return false;
    }
}
