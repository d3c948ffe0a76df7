using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class StartTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    [Fact]
    public async Task FirstStartCreatesTheAdministrator()
    {
        factory.CreateClient();
        var users = await factory.Resolve<IUserDatabase>().GetAllUsersAsync(default);
        Assert.Equal(ServerFactory.AdminName, Assert.Single(users).Username);
    }
}
