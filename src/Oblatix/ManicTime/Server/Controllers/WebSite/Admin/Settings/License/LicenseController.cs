/*
 * Serves the admin license settings under ui-api/license: reading the current license, checking a
 * candidate name and key, and saving a new license or switching back to trial. Every action needs
 * an authenticated user and the EditSettings operation; the two reads answer null or
 * LicenseCheckResult.Null when the token lacks it, while the save calls AssertAuthorized instead.
 * Reading goes through LicenseStatusProvider, checking through LicenseDataProvider and saving
 * through LicenseSettingsUpdater, each resolved from the service provider at construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    /// <summary>
    /// Shape returned by Get; LicenseType is "trial" or "license", and only the license case fills
    /// name, key, expiry and hash.
    /// </summary>
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string LicenseKeyHash { get; set; }
    }

    /// <summary>
    /// Body accepted by Post; LicenseType selects between saving the name and key or reverting to
    /// no license.
    /// </summary>
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
    }

    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseDataProvider _licenseDataProvider;
        private readonly LicenseStatusProvider _licenseReader;
        private readonly LicenseSettingsUpdater _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return null;

            var license = _licenseReader.CreateLicenseStatus();
            if (license == null)
                return null;

            // No license key means trial mode: only the seat count from the status details is
            // reported, so name, key, expiry and hash stay null.
            if (license.Key.LicenseType == LicenseType.None)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.Details.SeatCount
                };
            }

            // ExpiresOn holds a date only; it becomes a DateTime at midnight at the start of that
            // day, and stays null when there is none.
            var licenseModel = new LicenseViewModel()
            {
                LicenseType = "license",
                LicenseName = license.Key.Identifier,
                LicenseKey = license.Key.Secret,
                FreeUpgradeExpirationDate = license.Details.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.Details.SeatCount,
                LicenseKeyHash = license.Details.LicenseKeyHash
            };

            return licenseModel;
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
                return LicenseCheckResult.Null;

            try
            {
                // Both inputs are trimmed before reading, so surrounding whitespace is ignored; a
                // null name or key passes through as null.
                var licenseData = _licenseDataProvider.ReadLicenseInfo(licenseName?.Trim(), licenseKey?.Trim());
                if (licenseData == null)
                    return LicenseCheckResult.InvalidLicenseKey;

                if (licenseData.IsActive)
                    return LicenseCheckResult.Expired;

                return new LicenseCheckResult(
                    null,
                    licenseData.ExpiresOn?.ToDateTime(TimeOnly.MinValue),
                    licenseData.SeatCount);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // Keys that raise SHA1EncryptionNotSupportedException map to their own code
                // instead of surfacing as a server error.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody]LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseKey licenseKey;
            // Only "license" and "trial" change anything; any other type, including null, returns
            // without saving.
            switch (viewModel.LicenseType)
            {
                case "license":
                    licenseKey = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                case "trial":
                    licenseKey = LicenseKey.NoLicense;
                    break;
                default:
                    return;
            }

            await _licenseWriter.UpdateLicenseAsync(licenseKey, cancellationToken);
        }
    }
}
