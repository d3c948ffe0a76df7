using System.Net;
using Microsoft.AspNetCore.Hosting;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SetupAndScreenshotsTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    private const string Screenshots = "/ui-api/screenshotsSettings";

    [Fact]
    public async Task ScreenshotSettingsAreSavedAndTurnedOffKeepingTheRest()
    {
        var client = factory.CreateAdminClient();
        (await client.PostAsync(Screenshots + "?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"enabled":true,"dir":"/shots","keepDays":30}""", await client.GetStringAsync(Screenshots));

        (await client.PostAsync(Screenshots + "?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"enabled":false,"dir":"/shots","keepDays":30}""", await client.GetStringAsync(Screenshots));

        // Under OpenID Connect authentication the same stored settings come back with dir and
        // keepDays null.
        var openIdConnect = factory.WithWebHostBuilder(a => a.UseSetting("AuthenticationType", "OpenIdConnect"));
        var openIdClient = openIdConnect.CreateClient();
        // The Basic header is reused so that the request is still made as the administrator.
        openIdClient.DefaultRequestHeaders.Authorization = client.DefaultRequestHeaders.Authorization;
        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await openIdClient.GetStringAsync(Screenshots));
    }

    [Fact]
    public async Task SetupGivesTheStoredFileAndChecksClientUsers()
    {
        var client = factory.CreateAdminClient();
        // Before a deployment file is stored, GET gives a default with no server and the override
        // set to forbid.
        Assert.Equal("""{"server":null,"_override":"forbid"}""", await client.GetStringAsync("/ui-api/setup"));
        Assert.Contains("\"url\": \"http://localhost\"", await (await client.PostAsync("/ui-api/setup", null)).Content.ReadAsStringAsync());
        using (var updater = await factory.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("deploymentFile", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "http://tracker" } });
            await updater.CommitAsync(default);
        }

        // A stored deploymentFile replaces the default.
        Assert.Contains("http://tracker", await client.GetStringAsync("/ui-api/setup"));
        var locked = await factory.AddUserAsync("locked@example.com", "pass");
        await factory.Resolve<IUserDatabase>().SaveAsync(locked.Lock("secret"), default);
        // A locked user reads MissingLicense; an unknown name and an empty one both read Invalid.
        foreach (var (name, status) in new[] { (ServerFactory.AdminName, "Valid"), ("locked@example.com", "MissingLicense"), ("nobody@example.com", "Invalid"), ("", "Invalid") })
            Assert.Equal($"\"{status}\"", await client.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + name));

        var download = await client.PostAsync("/ui-api/setup", null);
        // The POST answer is a download with a fixed file name.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition?.ToString());
        Assert.Contains("\"_override\": \"forbid\"", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UserWithoutTheOperationsIsForbidden()
    {
        await factory.AddUserAsync("plain@example.com", "pass");
        var client = factory.CreateClient("plain@example.com", "pass");
        // A user with no operations gets 403 on every endpoint, the read-only ones included.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync(Screenshots)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup/checkUser?clientUsername=" + ServerFactory.AdminName)).StatusCode);
    }
}
