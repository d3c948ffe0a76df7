using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class HashedApiKeyTests
{
    [Fact]
    public async Task KeyIsNullWithoutLicenceAndTheTimesheetFingerprintOnTrial()
    {
        using var factory = new ServerFactory();
        await factory.Resolve<DocumentDatabase>().SaveAsync(new(TimeSheetDocumentType.Id, "1", new DateTime(2024, 1, 2)), default);
        var provider = factory.Services.GetRequiredService<IWebCatApiKeyProvider>();
        Assert.IsType<HashedApiKeyProvider>(provider);
        // Before any licence is stored the provider returns null instead of a key.
        Assert.Null(await provider.GetApiKeyAsync());

        await factory.Resolve<LicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.NoLicense);
        var key = await provider.GetApiKeyAsync();
        Assert.NotNull(key);
        // Once the no-licence value is stored, the key equals the document fingerprint exactly.
        Assert.Equal(await factory.Resolve<DocumentFingerprintProvider>().GetFingerprintAsync(), key);
    }
}
