/*
 * Builds the current license status from the global client settings by validating their licensing
 * section and parsing its key. An explicit "none" key gives LicenseData.None. A plain-text key is
 * looked up by identifier and secret. The result is null when no key is set or no details are
 * found.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider(GlobalAppSettings settings, LicenseDataProvider licenseDataProvider)
{
	public LicenseData CreateLicenseStatus()
	{
		ClientSettingsDto clientSettings = GlobalAppSettingsExtensions.GetClientSettings(settings.GetSnapshotForGlobalScope()).DeserializeGlobal();
		ClientSettingsLicensingDto licensing = clientSettings?.Licensing;
		LicensingValidator.Validate(licensing);
		LicenseKey content = LicenseKey.Parse(licensing?.License);
		if (content == null)
			return null;

		if (content.LicenseType == LicenseType.None)
			return LicenseData.None;

		LicenseDetails licenseDetails = licenseDataProvider.ReadLicenseInfo(content.Identifier, content.Secret);
		return licenseDetails == null ? null : new LicenseData(content, licenseDetails);
	}
}
