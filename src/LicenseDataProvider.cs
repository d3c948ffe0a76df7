internal interface LicenseDataProvider
{
    /// <summary>Details of a licence name and key, or null when the key does not validate.</summary>
    LicenseDetails ReadLicenseInfo(string currentUserName, string licenseKey);
}
