using System.Net.Http.Headers;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Starts the program on a fresh data directory with an administrator.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public const string AdminName = "admin@example.com";
    public const string AdminPassword = "Admin-Pass-1";

    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));

    public ILifetimeScope Container => Services.GetRequiredService<ILifetimeScope>();

    public T Resolve<T>() => Container.Resolve<T>();

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("DataDir", DataDir).UseSetting("Admin:UserName", AdminName).UseSetting("Admin:Password", AdminPassword);

    public HttpClient CreateClient(string userName, string password)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
        return client;
    }

    public HttpClient CreateAdminClient() => CreateClient(AdminName, AdminPassword);

    /// <summary>
    /// Stores a signed-in-able user with a role granting the given operations.
    /// </summary>
    public async Task<ServerUser> AddUserAsync(string userName, string password, params Operation[] operations)
    {
        var user = ServerUser.CreateNew("ManicTime", userName.ToLowerInvariant(), userName, userName, null, null, null, null, null, 0, null)
            with { Password = Resolve<PasswordHasher>().HashPassword(password) };
        user = await Resolve<IUserDatabase>().SaveAsync(user, default);
        await Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole(0, userName, operations, [user.UserId]), default);
        return user;
    }

    /// <summary>
    /// Runs code as the given user, with the operations of their server roles.
    /// </summary>
    public async Task<IDisposable> RunAsAsync(ServerUser user)
    {
        var token = await Resolve<ServerRoleDatabase>().CreateTokenAsync(user.UserId, default);
        return Resolve<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId)));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
