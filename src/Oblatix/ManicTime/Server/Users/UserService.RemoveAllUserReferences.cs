/*
 * Deletes a server user together with the data tied to them: timelines, server-role memberships,
 * leaves, notifications, allowed leaves, team memberships, custom work-time settings, screenshots,
 * user-scoped settings and assignments. The user record is deleted last. The earliest steps run
 * inside a scope built from a UserContext for that user, with settings scoped to the user id. With
 * multitenancy enabled, tenant-wide leave types, tag combination lists and every assignment are
 * cleared; otherwise only the user's own assignments are removed.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.ServerRolesAndPermissions;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            {
                // The profiling span is disposed when the method returns, so it times the whole
                // removal.
                using var profiling = Profiler.Task("UserService.RemoveAllUserReferences");

                {
                    var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId));
                    // The scope lasts until the end of the enclosing block, so only the calls down
                    // to the multitenancy branch run under this user context; the team cleanup and
                    // later steps run after it is disposed.
                    using var scope = _userContextScopeFactory.Create(userContext);

                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

                    {
                        await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
                    }

                    // All allowed leaves are loaded and filtered in memory by user id, and ToArray
                    // fixes the list before any delete runs.
                    var allowedLeavesForThisUser = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                        .Where(x => x.User.UserId == user.UserId)
                        .ToArray();

                    foreach (var allowedLeave in allowedLeavesForThisUser)
                    {
                        // Each delete gets CancellationToken.None, so cancelling the outer token
                        // does not stop this loop once it has begun.
                        await _annualLeaveDatabase.DeleteAsync(allowedLeave.Id, CancellationToken.None).ConfigureAwait(false);
                    }

                    // In multitenant mode these deletes are not filtered by user: leave types, tag
                    // combination lists and all assignments go.
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                        using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                        {
                            assignmentUpdater.DeleteAll();

                            // The DeleteAll change is committed before the updater is disposed.
                            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (Team t in allTeams)
                {
                    // Only teams that contain the user are saved, using the team value returned by
                    // RemoveMember.
                    if (t.Members.Any(x => x.UserId == user.UserId))
                    {
                        await _teamDatabase.SaveAsync(t.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                    }
                }

                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                {
                    // The updater covers the single ("User", user id) scope, and the loop below
                    // deletes every root key in it.
                    using var settingsUpdater = await _globalAppSettings.GetUpdaterAsync(new SettingsScope[] {
                        new("User", user.UserId.ToString()),
                    }, null, cancellationToken).ConfigureAwait(false);

                    foreach (var root in settingsUpdater.GetAllRootKeys())
                    {
                        settingsUpdater.Delete(root);
                    }

                    // Email report cleanup for this user runs on the same updater, so it is part
                    // of the same commit.
                    settingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                    await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!_multitenancySettings.Enabled)
                {
                    using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // In single-tenant mode only assignments whose ForUserId matches are
                        // removed.
                        assignmentUpdater.DeleteRange(x => x.ForUserId == user.UserId);

                        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // The user row is deleted only after every reference above has been removed.
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
	}
}
