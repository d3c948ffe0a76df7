using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Server.Tests;

public class WebCatTests
{
    [Fact]
    public async Task MultitenantKeyComesFromSettingsAndFollowsChanges()
    {
        using var factory = new ServerFactory();
        var run = factory.WithWebHostBuilder(b => b.UseSetting("MultitenancyEnabled", "true"));
        var provider = run.Services.GetRequiredService<IWebCatApiKeyProvider>();
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());

        using var updater = await run.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.Set("automaticCategoryAssignment.apiKey", "key-1");
        await updater.CommitAsync(default);
        // The provider resolved before the commit sees the new value.
        Assert.Equal("key-1", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task FingerprintIsMadeOnceFromTheEarliestTimesheetDay()
    {
        using var factory = new ServerFactory();
        var db = factory.Resolve<DocumentDatabase>();
        await db.SaveAsync(new("Other", "1", new DateTime(2020, 1, 1)), default);
        // Only timesheet documents count, so an older document of another type still gives null.
        Assert.Null(await new DocumentFingerprintProvider(db).GetFingerprintAsync());

        await db.SaveAsync(new(TimeSheetDocumentType.Id, "1", new DateTime(2024, 3, 5, 10, 0, 0)), default);
        await db.SaveAsync(new(TimeSheetDocumentType.Id, "2", new DateTime(2024, 1, 2, 23, 0, 0)), default);
        var provider = factory.Resolve<DocumentFingerprintProvider>();
        var fingerprint = await provider.GetFingerprintAsync();
        // Jan 2 wins over Mar 5 though saved later, and its 23:00 time is dropped because only the
        // day number counts.
        var day = Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2024, 1, 2).DayNumber));
        // After the dot come 43 base64 characters and one '=', which encodes 32 bytes.
        Assert.Matches("^" + Regex.Escape(day) + @"\.[A-Za-z0-9+/]{43}=$", fingerprint);

        // An earlier timesheet added after the first call leaves the value unchanged, so the
        // provider keeps its first result.
        await db.SaveAsync(new(TimeSheetDocumentType.Id, "3", new DateTime(2023, 1, 1)), default);
        Assert.Equal(fingerprint, await provider.GetFingerprintAsync());
    }
}
