using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// A server without an administrator: the first user created takes the one seat there is without a licence.
/// </summary>
public class EmptyServerFactory : ServerFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Clearing the user name after the base settings means no administrator is created.
        builder.UseSetting("Admin:UserName", "");
    }
}

public class UserSignInTests(EmptyServerFactory factory) : IClassFixture<EmptyServerFactory>
{
    [Fact]
    public async Task CreatedUserSignsInOnceUnlockedAndTheNextIsArchived()
    {
        var users = factory.Resolve<UserService>();
        // An empty lock secret is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(users.CreateUserSource("ann@example.com", lockSecret: ""), default));
        // The first user takes the only seat, so it is not archived.
        Assert.False((await users.CreateUserAsync(users.CreateUserSource("ann@example.com", "Ann", lockSecret: "lock-1"), default)).Archived);
        // New users are locked, so sign-in fails until they are unlocked.
        Assert.False(await UserTests.SignInAsync(factory, "ann@example.com", "pass-1"));
        // A wrong lock secret gives null and leaves the user locked.
        Assert.Null(await users.UnlockUserAsync(users.CreateUserSource("ann@example.com", null, "pass-1", "aa", "bb", "wrong"), default));

        await users.UnlockUserAsync(users.CreateUserSource("ann@example.com", null, "pass-1", "aa", "bb", "lock-1"), default);
        Assert.True(await UserTests.SignInAsync(factory, "ann@example.com", "pass-1"));

        // With no seat left, the second user is created archived and cannot sign in even after
        // being unlocked.
        Assert.True((await users.CreateUserAsync(users.CreateUserSource("ben@example.com", "Ben", lockSecret: "lock-2"), default)).Archived);
        await users.UnlockUserAsync(users.CreateUserSource("ben@example.com", null, "pass-2", "aa", "bb", "lock-2"), default);
        Assert.False(await UserTests.SignInAsync(factory, "ben@example.com", "pass-2"));
    }
}

public class UserTests(ServerFactory factory) : IClassFixture<ServerFactory>
{
    private UserService Users => factory.Resolve<UserService>();
    private IUserDatabase Database => factory.Resolve<IUserDatabase>();

    /// <summary>
    /// Signs in over HTTP.
    /// </summary>
    internal static async Task<bool> SignInAsync(ServerFactory factory, string userName, string password) =>
        (await factory.CreateClient(userName, password).GetAsync("/ui-api/license")).StatusCode != HttpStatusCode.Unauthorized;

    private async Task<ServerUser> CreateAsync(string name)
    {
        // Users are created locked with a lock secret, then unlocked with it and a password. The
        // unlock returns the user that can sign in.
        await Users.CreateUserAsync(Users.CreateUserSource(name, name, lockSecret: "lock"), default);
        return await Users.UnlockUserAsync(Users.CreateUserSource(name, name, "pass", "aa", "bb", "lock"), default);
    }

    private async Task<ServerUser> GetAsync(int userId) =>
        (await Database.GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, default)).SingleOrDefault();

    private static ManicTimeUser Source(string name, string password = null, string token = null, string lockSecret = null, string resetSecret = null,
        DateTime? resetDate = null) => new(name, null, password, token, token == null ? null : "0b", lockSecret, resetSecret) { PasswordResetDate = resetDate };

    [Fact]
    public async Task AdministratorSignsInAndImportedUserKeepsTheirPassword()
    {
        Assert.True(await SignInAsync(factory, ServerFactory.AdminName, ServerFactory.AdminPassword));
        await Users.ImportAsync(new ManicTimeUser("kim@example.com", "Kim", null, null, null, null, null)
            { HashedPassword = new PasswordHasher().HashPassword("kim-pass") }, default);
        Assert.True(await SignInAsync(factory, "kim@example.com", "kim-pass"));
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithTheHashOfTheStoredSecret()
    {
        await CreateAsync("carl@example.com");
        Assert.NotNull(await Users.ForgetPasswordAsync(Source("carl@example.com", resetSecret: "reset-1", resetDate: DateTime.UtcNow)));
        // The reset takes the hash of the stored secret, not the secret itself.
        var hash = SecretEncoder.Encode("reset-1").AsHashString();

        // The plain secret gives null.
        Assert.Null(await Users.ResetPasswordAsync(Source("carl@example.com", "new-pass", "0a", resetSecret: "reset-1"), default));
        // Without the token the reset throws rather than returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ResetPasswordAsync(Source("carl@example.com", "new-pass", resetSecret: hash), default));
        var user = await Users.ResetPasswordAsync(Source("carl@example.com", "new-pass", "0a", resetSecret: hash), default);
        Assert.True(new PasswordHasher().VerifyPassword(user.Password, "new-pass"));
        // A successful reset clears the reset secret, so it cannot be used twice.
        Assert.Null(user.PasswordResetSecret);

        // The hard reset needs no reset secret.
        user = await Users.ResetPasswordHardAsync(Source("carl@example.com", "hard-pass", "0c"), default);
        Assert.True(new PasswordHasher().VerifyPassword(user.Password, "hard-pass"));
    }

    [Fact]
    public async Task ResetsOlderThanADayAreRemoved()
    {
        var old = await CreateAsync("old@example.com");
        var recent = await CreateAsync("recent@example.com");
        // The reset 25 hours old is removed and the one 23 hours old is kept, so the limit lies
        // between them.
        await Users.ForgetPasswordAsync(Source("old@example.com", resetSecret: "s", resetDate: DateTime.UtcNow.AddHours(-25)));
        await Users.ForgetPasswordAsync(Source("recent@example.com", resetSecret: "s", resetDate: DateTime.UtcNow.AddHours(-23)));

        await Users.RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Null((await GetAsync(old.UserId)).PasswordResetSecret);
        Assert.NotNull((await GetAsync(recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task ChangedEmailBecomesTheUserNameAndRenewsTheToken()
    {
        var user = await CreateAsync("dora@example.com");
        await Users.ChangeUserEmailAsync(user.UserId, "dora2@example.com", default);

        var changed = await GetAsync(user.UserId);
        Assert.Equal(("dora2@example.com", "dora2@example.com"), (changed.Username, changed.Email));
        // Changing the email renews the token.
        Assert.NotEqual(user.Token, changed.Token);
        // An unknown user id throws NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(999, "x@example.com", default));
    }

    [Fact]
    public async Task GetOrCreateLockAndMailError()
    {
        var user = await CreateAsync("hal@example.com");
        Assert.True((await Users.GetOrCreateUserAsync(Source("hal@example.com"), default)).IsExistingUser);
        // An unknown ManicTime user is not created; the call throws.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(Source("nobody@example.com"), default));
        // Windows users are created on demand and come back archived.
        var windowsUser = Assert.Single(await Users.GetOrCreateUsersAsync([new WindowsUser("S-1-5-21-9", @"DOM\ivy")], default));
        Assert.True(windowsUser.Archived);

        // A mail error can only be set on a locked user; an unlocked one throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(user.UserId, "bounced", default));
        await Users.LockUserAsync(Source("hal@example.com", lockSecret: "lock-2"), default);
        await Users.SetMailErrorAsync(user.UserId, "bounced", default);
        Assert.Equal("bounced", (await GetAsync(user.UserId)).MailError);
        // A locked user gets no password reset, only null.
        Assert.Null(await Users.ForgetPasswordAsync(Source("hal@example.com", resetSecret: "s", resetDate: DateTime.UtcNow)));
    }

    [Fact]
    public async Task DeleteRemovesTheUserAndEveryReference()
    {
        var user = await CreateAsync("eve@example.com");
        var other = await CreateAsync("fay@example.com");
        var team = await factory.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Delete", [new(user.UserId), new(other.UserId)]), default);
        await factory.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "Eve", [Operation.ViewUsers], [user.UserId]), default);
        var settings = factory.Resolve<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterAsync([SettingsScopes.User(user.UserId)], null, default))
        {
            updater.Set("theme", "dark");
            await updater.CommitAsync(default);
        }

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("emailReports", new[] { new { id = "r1", name = "Weekly", recipients = new[] { user.UserId, other.UserId } } });
            updater.SetWorkTimeCustomWorkTime([new([user.UserId], null), new(null, new() { ["Europe"] = [other.UserId] })]);
            await updater.CommitAsync(default);
        }

        var store = factory.Resolve<JsonStore>();
        store.Update<Leave>("leaves", a => a.AddRange([new(1, user.UserId), new(2, other.UserId)]));

        await Users.DeleteAsync(user.UserId, default);
        // A second delete of the same id does not throw.
        await Users.DeleteAsync(user.UserId, default);

        Assert.Null(await GetAsync(user.UserId));
        // Teams, roles, user-scoped settings, report recipients, work times and leaves all drop
        // the deleted id and keep the other user.
        Assert.Equal([other.UserId], (await factory.Resolve<TeamDatabase>().GetAllAsync(default)).Single(a => a.Id == team.Id).Members.Select(a => a.UserId));
        Assert.DoesNotContain(user.UserId, (await factory.Resolve<ServerRoleDatabase>().GetAllAsync(default)).SelectMany(a => a.UserIds));
        Assert.Null(settings.GetSnapshot([SettingsScopes.User(user.UserId)]).Get<string>("theme"));
        var snapshot = settings.GetSnapshot();
        Assert.Equal([other.UserId], snapshot.Get<JsonElement>("emailReports")[0].GetProperty("recipients").Deserialize<int[]>());
        // Only the Europe zone is left among the custom work times.
        Assert.Equal(["Europe"], snapshot.GetWorkTimeCustomWorkTime().SelectMany(a => a.Zones.Keys));
        Assert.Equal([other.UserId], store.Read<Leave>("leaves").Select(a => a.UserId));
    }

    [Fact]
    public async Task UserMarkedDeletedIsLeftToTheCleanUpOfDeletedUsers()
    {
        // A user already marked deleted is skipped by DeleteAsync and removed only by
        // RemoveAllDeletedUserReferences.
        var user = await Database.SaveAsync((await CreateAsync("gil@example.com")).Delete(), default);

        await Users.DeleteAsync(user.UserId, default);
        Assert.NotNull(await GetAsync(user.UserId));

        await Users.RemoveAllDeletedUserReferences(default);
        Assert.Null(await GetAsync(user.UserId));
    }

    [Fact]
    public async Task DuplicateUserNamesAreRenamedOnce()
    {
        // Three names that differ only in case.
        foreach (var (name, key) in new[] { ("Bob", "dup-1"), ("bob", "dup-2"), ("BOB", "dup-3") })
            await Database.SaveAsync(ServerUser.CreateNew("Windows", key, name, name, null, null, null, null, null, 0, null), default);

        await Users.RenameDuplicateUsernames(default);
        // A second run renames nothing more. The first user keeps the name and the others get
        // _old, then _old1.
        await Users.RenameDuplicateUsernames(default);

        var users = (await Database.GetAllUsersAsync(default)).Where(a => a.UserKey.StartsWith("dup-")).OrderBy(a => a.UserKey);
        Assert.Equal(["Bob", "bob_old", "BOB_old1"], users.Select(a => a.Username));
    }

    [Fact]
    public async Task AllowedOperationsLeaveOutDeletingOneself()
    {
        var admin = (await Database.GetAsync(UserDatabaseQuery.All.WithUserNames(ServerFactory.AdminName), default)).Single();
        var user = await CreateAsync("jo@example.com");

        // The administrator may reset or delete another user but may not activate them.
        Assert.Equal([ServerUserOperation.ResetPassword, ServerUserOperation.Delete], (await Users.GetAllowedOperationsAsync(user, admin.UserId)).Order());
        // For oneself only ResetPassword is offered, since no one may delete themselves.
        Assert.Equal([ServerUserOperation.ResetPassword], await Users.GetAllowedOperationsAsync(admin, admin.UserId));
        Assert.False(await Users.CheckAllowedOperationAsync(user, ServerUserOperation.Activate, admin.UserId, default));
    }

    [Fact]
    public async Task VisibleUsersFollowViewUsersTeamsAndMultitenancy()
    {
        var admin = (await Database.GetAsync(UserDatabaseQuery.All.WithUserNames(ServerFactory.AdminName), default)).Single();
        var lead = await factory.AddUserAsync("lead@example.com", "p");
        var member = await factory.AddUserAsync("member@example.com", "p");
        // Within the team, only the lead holds ViewUsers.
        await factory.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Visible", [new(lead.UserId, Operations: [Operation.ViewUsers]), new(member.UserId)]), default);

        // The administrator sees every user.
        Assert.Equal((await Database.GetAllUsersAsync(default)).Length, (await VisibleToAsync(admin)).Length);
        // The lead sees the whole team, themselves included; a plain member sees only themselves.
        Assert.Equal([lead.UserId, member.UserId], await VisibleToAsync(lead));
        Assert.Equal([member.UserId], await VisibleToAsync(member));

        await SetMultitenancyAsync(true);
        // With multitenancy on, even the administrator sees only themselves.
        Assert.Equal([admin.UserId], await VisibleToAsync(admin));
        // Turned back off because the fixture is shared with other tests.
        await SetMultitenancyAsync(false);
    }

    private async Task<int[]> VisibleToAsync(ServerUser user)
    {
        // Visibility is worked out for the current user that RunAs sets.
        using var _ = factory.RunAs(user);
        return (await factory.Resolve<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync()).Select(a => a.UserId).Order().ToArray();
    }

    private async Task SetMultitenancyAsync(bool enabled)
    {
        using var updater = await factory.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.Set("multitenancyEnabled", enabled);
        await updater.CommitAsync(default);
    }

    [Fact]
    public async Task PrimaryTeamIsSetAboutASecondAfterTheTeamIsSaved()
    {
        var user = await factory.AddUserAsync("pat@example.com", "p");
        var guest = await factory.AddUserAsync("guest@example.com", "p");
        // The guest member carries "env-1" and must get no primary team.
        var team = await factory.Resolve<TeamDatabase>().SaveAsync(new Team(0, "Primary", [new(user.UserId), new(guest.UserId, "env-1")]), default);
        var watch = Stopwatch.StartNew();

        // Polls every 50 ms for up to 5 s, because the primary team is set in the background.
        while ((await GetAsync(user.UserId)).PrimaryTeamId == null && watch.Elapsed < TimeSpan.FromSeconds(5))
            await Task.Delay(50);

        Assert.Equal(team.Id, (await GetAsync(user.UserId)).PrimaryTeamId);
        // The window of 0.9 to 4 s checks that the primary team arrives after about a second, not
        // straight away.
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(4));
        Assert.Null((await GetAsync(guest.UserId)).PrimaryTeamId);
    }
}
