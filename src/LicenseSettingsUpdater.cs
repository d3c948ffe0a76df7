/*
 * Checks a license key and saves it into the global client settings. The key is wrapped in a
 * licensing DTO, passed to the validator, and merged into the global settings under the licensing
 * DTO's type name. The settings updater obtained for the global scope is then committed. That
 * updater is disposed whether or not reading, updating or committing throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    /// <summary>
    /// Only plain-text keys are checked against stored license data before saving; other key types go
    /// straight to validation and storage.
    /// </summary>
    public async Task UpdateLicenseAsync(LicenseKey licenseKey, CancellationToken token = default)
    {
        if (licenseKey.LicenseType == LicenseType.PlainText)
        {
            var licenseDetails = licenseDataProvider.ReadLicenseInfo(licenseKey.Identifier, licenseKey.Secret);
            // A null result means the provider found no license data for this identifier and
            // secret, so nothing is validated or stored.
            if (licenseDetails == null)
            {
                throw new InvalidOperationException("License key could not be verified.");
            }
        }

        var clientSettingsLicensing = new ClientSettingsLicensingDto()
        {
            License = licenseKey.ToKeyString()
        };

        // Validation runs before any settings updater is opened, so a rejected key throws without
        // touching stored settings.
        LicensingValidator.Validate(clientSettingsLicensing);

        // store license code into app settings
        var appSettings = await globalAppSettings.GetUpdaterForGlobalScopeAsync(token).ConfigureAwait(false);

        try
        {
            var clientSettings = appSettings.GetClientSettings();

            // The with expression copies the client settings, replacing only Global, so all other
            // client settings fields carry over unchanged.
            appSettings.SetClientSettings(clientSettings with
            {
                Global = new DynamicSettings(clientSettings.Global).Update(nameof(LicensingSettingsDto), clientSettingsLicensing).Serialize()
            });

            await appSettings.CommitAsync(token).ConfigureAwait(false);
        }
        finally
        {
            appSettings?.Dispose();
        }
    }
    
    readonly GlobalAppSettings globalAppSettings;
    readonly LicenseDataProvider licenseDataProvider;

    public LicenseSettingsUpdater(GlobalAppSettings appSettings, LicenseDataProvider dataProvider)
    {
        globalAppSettings   = appSettings;
        licenseDataProvider = dataProvider;
    }
}
