internal record LicenseData(LicenseKey Key, LicenseDetails Details)
{
    /// <summary>Trial: no licence key, no expiry, no seat count.</summary>
    public static readonly LicenseData None = new(LicenseKey.NoLicense, new LicenseDetails(false, null, null, null));
}
