/*
 * Turns a license key into license details for a user. It resolves the key through
 * LicenseFileProvider after loading fixed settings, then splits the decoded product name into a
 * user code, an expiry date and an optional seat count. A key is accepted only when its user code
 * matches the code derived from the current user name. Because ResetAndResolveLicense replaces the
 * provider's static settings, each call also changes the settings that every other user of
 * LicenseFileProvider sees.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class SettingsLicenseProvider : LicenseDataProvider
{
    private readonly LicenseFileProvider licenseFileProvider;
    private readonly string settingsData = StringDecoder.GetString(30332);
    private readonly GlobalAppSettings globalAppSettings;

    public SettingsLicenseProvider(LicenseFileProvider licenseManager, GlobalAppSettings globalAppSettings)
    {
        licenseFileProvider = licenseManager;
        this.globalAppSettings = globalAppSettings;
    }

    public LicenseDetails ReadLicenseInfo(string currentUserName, string licenseKey)
    {
        // The expiry date is compared with this date from the global app settings, not with the
        // system clock.
        var today = globalAppSettings.GetSnapshot(null, false).Get<DateOnly>(StringDecoder.GetString(31273));
        var license = licenseFileProvider.ResetAndResolveLicense(settingsData, licenseKey);

        if (license == null)
            return null;

        var info = new LicenseKeyParts(license.ProductName);

        // The user code is left-padded to three characters to match the three-character prefix of
        // the decoded name.
        bool licenseMatched = info.ProductKey == LicenseFileHelper.GetUserCode(currentUserName).PadLeft(3, (char)ConstantDecoder.GetInt32(21));
        if (!licenseMatched)
            return null;

        // Expired only when strictly before today, so a license still counts as valid on its
        // expiry day; the hash is taken from the raw key.
        return new LicenseDetails(info.ExpiryDate < today, info.ExpiryDate, info.MaxUsers,
            LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    /// <summary>
    /// Characters 0 to 2 are the user code and characters 3 to 5 give a day offset from January 1
    /// of a base year. A seat count is read only for names of one particular length, and MaxUsers
    /// is null otherwise. Names shorter than six characters make Substring throw.
    /// </summary>
    private class LicenseKeyParts
    {
        public string ProductKey { get; }
        public DateOnly ExpiryDate { get; }
        public int? MaxUsers { get; }

        public LicenseKeyParts(string license)
        {
            ProductKey = license.Substring(0, 3);
            ExpiryDate = new DateOnly(ConstantDecoder.GetInt32(22), 1, 1).AddDays(DecodeDaysCount(license.Substring(3, 3)));
            MaxUsers = license.Length == ConstantDecoder.GetInt32(23) ? DecodeSeats(license.Substring(ConstantDecoder.GetInt32(24), 4)) : null;
        }

        private static int DecodeDaysCount(string licenseExpirationPartOfLicenseKey)
        {
            var values = HexDecoder.DecodeHex(licenseExpirationPartOfLicenseKey);

            // Reads three digits, most significant first, in the base given by the constant; for
            // instance, if the base were 10, the digits 1, 2, 3 would give 123.
            return values[0] * ConstantDecoder.GetInt32(3) * ConstantDecoder.GetInt32(3) + values[1] * ConstantDecoder.GetInt32(3) + values[2];
        }

        private static int DecodeSeats(string seatsPartOfLicenseKey)
        {
            var values = HexDecoder.DecodeHex(seatsPartOfLicenseKey);

            // Same positional scheme with four digits: d0·b·b·b + d1·b·b + d2·b + d3.
            return values[0] * ConstantDecoder.GetInt32(3) * ConstantDecoder.GetInt32(3) * ConstantDecoder.GetInt32(3) + values[1] * ConstantDecoder.GetInt32(3) * ConstantDecoder.GetInt32(3) + values[2] * ConstantDecoder.GetInt32(3) + values[3];
        }
    }
}
