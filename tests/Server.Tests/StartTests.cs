using System.Net;

namespace Server.Tests;

public class StartTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    [Fact]
    public async Task TheAdministratorFromTheCommandLineSignsIn()
    {
        const string route = "/ui-api/screenshotsSettings";
        Assert.Equal(HttpStatusCode.OK, (await factory.CreateAdminClient().GetAsync(route)).StatusCode);
        // Missing credentials and a wrong password both give 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync(route)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient(ServerFactory.AdminName, "wrong").GetAsync(route)).StatusCode);
    }
}
