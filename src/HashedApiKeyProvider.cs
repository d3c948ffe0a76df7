#nullable enable
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Returns null when there is no licence status or the status is invalid.
/// </summary>
internal class HashedApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseStatusProvider _licenseStatusProvider;
    private readonly DocumentFingerprintProvider _documentFingerprintProvider;
    private readonly HashAlgorithm _md5 = MD5.Create();
    
    public HashedApiKeyProvider(IServiceProvider services)
    {
        _licenseStatusProvider = services.GetRequiredService<LicenseStatusProvider>();
        _documentFingerprintProvider = services.GetRequiredService<DocumentFingerprintProvider>();
    }
    
    public async Task<string?> GetApiKeyAsync()
    {
        var license = _licenseStatusProvider.CreateLicenseStatus();
        if (license == null || license.Details.IsActive)
            return null;

        // A licence of a non-default type yields the Base64 MD5 hash of its key. Otherwise the key
        // comes from the timesheet fingerprint.
        if (license.Key.LicenseType != default)
            return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(license.Key.Secret)));

        return await _documentFingerprintProvider.GetFingerprintAsync();
    }
}
