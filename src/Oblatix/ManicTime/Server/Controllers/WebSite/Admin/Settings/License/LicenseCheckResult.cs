/*
 * Immutable outcome of a license check: ErrorMessage is null on success and otherwise a short
 * code, with date and quantity set only on success.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }

        public DateTime? FreeUpgradeExpirationDate { get; }

        public int? Quantity { get; }

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Shared presets for fixed outcomes; Null, with no error and no data, is what callers
        /// lacking the settings permission receive.
        /// </summary>
        public static LicenseCheckResult Null =
            new LicenseCheckResult(null, null, null);

        public static LicenseCheckResult InvalidLicenseKey = 
            new LicenseCheckResult("Invalid", null, null);

        public static LicenseCheckResult Expired = 
            new LicenseCheckResult("Expired", null, null);

        public static LicenseCheckResult SHA1NotSupported =
            new LicenseCheckResult("SHA1NotSupported", null, null);
    }
}
