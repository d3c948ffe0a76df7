namespace Oblatix.ManicTime.Server.Users;

using Oblatix.ManicTime.Server.Integrations.ActiveDirectory;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Reports.Diagnostics;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Features;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Runtime.Versioning;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory,
    TimeProvider timeProvider) : IUserService
{
    private readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();

    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        var userScope = userContextScopeFactory.CreateScopeForUserId(userId, this, LogLevel.Information);

        // Assignments are deactivated before the transaction opens, so this change is not undone
        // if the deletion later fails.
        await assignmentUpdaterFactory.DeactivateUserAsync(userId, DateTime.UtcNow, cancellationToken);

        using var transaction = await userScope.BeginTransactionAsync(cancellationToken);

        // The leave step is obtained before the user row is deleted and run after it, all inside
        // the same transaction, so the user deletion and the leave cleanup commit or roll back
        // together.
        var leaveUpdateStep = leaveService.GetOnDeleteUserStepAsync(userId);

        await userDatabase.DeleteUserAsync(userId);

        await leaveUpdateStep.ExecuteAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        var deletedUsers = await userDatabase.GetDeletedUsersAsync();

        // The scopes and steps are built lazily, one per deleted user, when Chain enumerates the
        // sequence. With no deleted users, nothing runs but the two removal calls below.
        var leaveUpdateStep = deletedUsers.Select(deletedUser =>
        {
            var userScope = userContextScopeFactory
                .CreateScopeForUserId(deletedUser.Id, this, LogLevel.Information);
            return leaveService.GetOnDeleteUserStepAsync(deletedUser.Id);
        });

        await leaveUpdateStep.Chain(cancellationToken);

        // These removals run after every leave step has finished.
        await tagCombinationListDatabase.RemoveAllTagCombinationListsFromMissingUserAsync(deletedUsers);
        await annualLeaveDatabase.RemoveAnnualLeavesFromMissingUserAsync(deletedUsers);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var usersWithUpdatedDetails = windowsUserFinder.GetUpdatedUsersData(users);

        foreach (var user in usersWithUpdatedDetails)
        {
            // Cancellation is checked between updates, so users already written stay updated when
            // the loop stops early.
            cancellationToken.ThrowIfCancellationRequested();
            await userDatabase.UpdateUserAsync(user);
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var allUsers = await userDatabase.GetUsersAsync();
        // Within each group of equal usernames, the first user kept is the active one with the
        // lowest Id, and only the rest are renamed. For example, Ids 7 (inactive), 3 (active) and
        // 5 (active) keep 3 and rename 5 and 7. Names that occur only once yield nothing.
        var duplicateUsers = allUsers.GroupBy(user => user.Username)
            .SelectMany(group => group
                .OrderBy(user => user.ActivationState == ActivationState.Active ? 1 : 2)
                .ThenBy(user => user.Id)
                .Skip(1));

        var usersWithRenamedUsernames = windowsUserFinder.GetRenamedUsersByUsernames(duplicateUsers);

        foreach (var user in usersWithRenamedUsernames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await userDatabase.UpdateUserAsync(user);
        }
    }


    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        // All calls start before any is awaited, and they run concurrently. Per-identifier locking
        // keeps duplicates of the same source from racing. The results come back in the order of
        // the sources.
        var usersTask = userSources.Select(
                user => GetOrCreateUserAsync(user!, cancellationToken)
            )
            .ToArray();

        await Task.WhenAll(usersTask);
        return usersTask.Ordered().ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Serializes concurrent get-or-create calls per source identifier, so two requests for the
        // same identity cannot both miss the lookup and both create a user. A null identifier maps
        // to "", so all such sources share one lock key.
        using var _ = await _getOrCreateUserLock.LockAsync(userSource.UserSourceIdentifier ?? "");
        var user = await GetAsync(userSource, cancellationToken);
        if (user is not null)
            return new(user, IsNewUser: false);

        user = await CreateUserAsync(userSource, cancellationToken);
        return new(user, IsNewUser: true);
    }

    /// <summary>
    /// Gets a user account.
    /// </summary>
    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        ServerUser? existingUser;
        int? serverRoleId;

        var userScope = userContextScopeFactory.CreateScopeForUserSource(userSource, this);
        existingUser = await userDatabase.GetUserAsync(userSource.UserSourceIdentifier ?? "", userSource.WindowsIdentity);
        serverRoleId = userSource.DefaultServerRoleId;
        if (existingUser is not null)
        {
            return existingUser;
        }

        logger.LogInformation("User not found; Assigning to Client role: {user}", userSource);
        // Falls back to role id 4 when no role named "Client" exists. The value is assigned but
        // never passed to CreateUserAsync here.
        serverRoleId = await serverRoleDatabase.GetServerRoleIdByRoleNameAsync("Client") ?? 4;
        await userScope.BeginTransactionAsync(cancellationToken);
        // The lookup is repeated after the transaction begins because another caller may have
        // inserted the user between the first read and this point. The first lookup stays outside
        // the transaction so the common found case skips it.
        existingUser = await userDatabase.GetUserAsync(userSource.UserSourceIdentifier ?? "", userSource.WindowsIdentity);
        if (existingUser is not null)
        {
            logger.LogInformation("The user was created in another thread: {user}", userSource);
            return existingUser;
        }

        return await CreateUserAsync(userSource);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        var userScope = userContextScopeFactory.CreateScopeForUserSource(manicTimeUser, this);

        using var transaction = await userScope.BeginTransactionAsync(cancellationToken);
        return await CreateUserAsync(manicTimeUser);
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var userScope = userContextScopeFactory.CreateScopeForUserSource(user, this);

        var updatedUser = await userDatabase.GetUserAsync(user.UserSourceIdentifier ?? "", user.WindowsIdentity);
        // The user must already exist, because a missing user causes a NullReferenceException
        // here. The user is re-read after the update so the caller sees the stored state.
        await userDatabase.UpdateUserAsync(updatedUser!.ChangeActivationState(ActivationState.Active));
        return (await userDatabase.GetUserAsync(user.UserSourceIdentifier ?? "", user.WindowsIdentity))!;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var userScope = userContextScopeFactory.CreateScopeForUserSource(user, this);

        var updatedUser = await userDatabase.GetUserAsync(user.UserSourceIdentifier ?? "", user.WindowsIdentity);
        // Same contract as UnlockUserAsync: the user must exist, and the returned value is the
        // re-read stored row.
        await userDatabase.UpdateUserAsync(updatedUser!.ChangeActivationState(ActivationState.Inactive));
        return (await userDatabase.GetUserAsync(user.UserSourceIdentifier ?? "", user.WindowsIdentity))!;
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var userScope = userContextScopeFactory.CreateScopeForUserId(userId, this, LogLevel.Information);
        var updatedUser = await userDatabase.GetUserAsync(userId);
        // Both the user and primaryTeamId must be non-null. A null team id throws
        // InvalidOperationException rather than clearing the team.
        updatedUser!.PrimaryTeamId = primaryTeamId!.Value;
        await userDatabase.UpdateUserAsync(updatedUser);
        return (await userDatabase.GetUserAsync(userId))!;
    }
}
