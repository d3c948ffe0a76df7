using System.Net;
using System.Net.Http.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;

namespace Server.Tests;

public class LicenseTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    private const string License = "/ui-api/license";
    /// <summary>
    /// Exact JSON for a stored trial: camel-cased names, and every unset field is written as null
    /// rather than left out.
    /// </summary>
    private const string Trial = """{"licenseType":"trial","licenseName":null,"licenseKey":null,"freeUpgradeExpirationDate":null,"quantity":null,"licenseKeyHash":null}""";
    private static readonly object MadeUp = new { licenseType = "license", licenseName = "Some Name", licenseKey = "MADE-UP-KEY" };

    [Fact]
    public async Task LicenseIsEmptyUntilATrialIsStored()
    {
        using var server = new ServerFactory();
        var client = server.CreateAdminClient();
        // With no licence stored, GET answers 204 No Content rather than 404 or an empty object.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(License)).StatusCode);

        (await client.PostAsJsonAsync(License, new { licenseType = "trial" })).EnsureSuccessStatusCode();
        Assert.Equal(Trial, await client.GetStringAsync(License));
    }

    // The licence settings the key is read with are hidden (empty), so reading them fails before any key is looked at.
    [Fact]
    public async Task CheckOfAMadeUpKeyFails()
    {
        var response = await factory.CreateAdminClient().GetAsync(License + "/check?licenseName=Some%20Name&licenseKey=MADE-UP-KEY");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Root element is missing", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task MadeUpKeyLeavesTheStoredLicense()
    {
        var client = factory.CreateAdminClient();
        (await client.PostAsJsonAsync(License, new { licenseType = "trial" })).EnsureSuccessStatusCode();
        // A key that fails to check answers 500 and must not overwrite the trial stored just
        // before.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync(License, MadeUp)).StatusCode);
        Assert.Equal(Trial, await client.GetStringAsync(License));
    }

    [Fact]
    public async Task UserWithoutEditSettingsGetsNothing()
    {
        await factory.AddUserAsync("viewer@example.com", "pass", Operation.ViewUsers);
        var client = factory.CreateClient("viewer@example.com", "pass");
        // Without EditSettings the licence is hidden: GET gives 204 and the check gives an
        // all-null result instead of 403; only POST is refused with 403.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync(License)).StatusCode);
        Assert.Equal("""{"errorMessage":null,"freeUpgradeExpirationDate":null,"quantity":null}""",
            await client.GetStringAsync(License + "/check?licenseName=a&licenseKey=b"));
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync(License, MadeUp)).StatusCode);
    }

    [Fact]
    public void LicenseKeyRoundTrips()
    {
        // Parse trims the whole value and each side of the '|'. "none" maps to NoLicense, and a
        // blank value gives null.
        Assert.Equal(LicenseKey.NoLicense, LicenseKey.Parse("none"));
        Assert.Equal("none", LicenseKey.NoLicense.ToKeyString());
        var key = LicenseKey.Parse(" id | secret ");
        Assert.Equal(LicenseKey.Create("id", "secret"), key);
        Assert.Equal("id|secret", key.ToKeyString());
        Assert.Null(LicenseKey.Parse(" "));
    }

    [Fact]
    public void ValidatorRefusesOnlyAnUnreadableValue()
    {
        // A null DTO and a blank licence both pass; "id", which has no '|' separator, throws
        // ArgumentException.
        LicensingValidator.Validate(null);
        LicensingValidator.Validate(new ClientSettingsLicensingDto { License = " " });
        Assert.Throws<ArgumentException>(() => LicensingValidator.Validate(new ClientSettingsLicensingDto { License = "id" }));
    }

    [Fact]
    public void HexDecoderGivesEveryCharacterItsValue()
    {
        // One value per character, not two characters per byte: letters go past F, so 'V' is 31,
        // and case does not matter.
        Assert.Equal([1, 10, 31], HexDecoder.DecodeHex("1AV"));
        Assert.Equal([0, 10, 1, 31], HexDecoder.DecodeHex("0a1v"));
    }
}
