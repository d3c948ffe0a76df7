/*
 * Deletes users and imports user records from a ManicTime export. Deletion marks the stored user
 * as deleted and then removes what refers to it. Import finds the matching stored user by security
 * id, or failing that by user name. It rebuilds the password hash from the encoded import value,
 * merges the import data and saves the result. Helpers remove a user's entries from the custom
 * work-time settings and delete every timeline owned by that user.
 */
using Autofac;
using Oblatix.ManicTime.Server.Mail;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.ManicTimeTransfer;
using Oblatix.ManicTime.Server.ManicTimeTransfer.ExportModels;
using Oblatix.ManicTime.Server.Maps;
using Oblatix.ManicTime.Server.Monads;
using Oblatix.ManicTime.Server.Setup.ConfigFile;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Connectivity;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Summaries;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        #region IUserService Members

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The profiling scope is disposed when the method returns, so it times the whole
            // deletion.
            using var _ = Profiler.Task($"{nameof(UserService)}.Delete");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if the query returns more than one user for the id.
            var userToDelete = users.SingleOrDefault();
            // A missing user or one already marked deleted is skipped, so repeated calls for the
            // same id do nothing.
            if (userToDelete is not null and { Deleted: false })
            {
                // References are removed using the record returned by SaveAsync, not the record
                // loaded before the change.
                var deletedUser = await _userDatabase.SaveAsync(userToDelete.Delete(), cancellationToken).ConfigureAwait(false);
                await RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            // With throwOnMissingSource false, the snapshot is read only to choose the updater:
            // OpenIdConnect with multitenancy enabled uses the general updater, and any other
            // setup uses the global-scope updater.
            var appSettings = _globalAppSettings.GetSnapshot(throwOnMissingSource: false);

            using IGlobalAppSettingsUpdater appSettingsUpdater =
                appSettings.AuthenticationType() == "OpenIdConnect" && appSettings.MultitenancyEnabled()
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            var customWorkTime = appSettingsUpdater.GetWorkTimeCustomWorkTime();

            // The matches are copied to an array so they are fixed before the collection is
            // changed.
            var customWorkTimesToChange = customWorkTime.Where(x => UserAppearsInZones(x.Users, x.Zones, userId)).ToArray();
            // Settings are committed only when at least one entry was removed.
            if (customWorkTimesToChange.Any())
            {
                customWorkTime.RemoveRange(customWorkTimesToChange);
                appSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTime);

                await appSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // All timelines are loaded, and those owned by the user are then picked out in memory.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(x => x.UserId == userId);

            foreach (var timeline in timelines)
            {
                // Timelines are deleted one at a time, each call given the label "DeleteUser".
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> ImportAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using IDisposable __ = Profiler.Task($"{nameof(UserService)}.{nameof(ImportAsync)}(v3)");

            // The security id is tried first, and SingleOrDefault throws if it matches more than
            // one user.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithSecurityIds(new SecurityId(manicTimeUser.UserSecurityId)), cancellationToken)
                .ConfigureAwait(false))
                .SingleOrDefault();

            if (user == null)
            {
                // If several users share the name, the first one is used; user stays null when
                // neither lookup matches.
                user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                       .WithUserNames([manicTimeUser.Username]), cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            }

            // The encoded hash is split into iteration count, salt and hash, and is then hashed
            // again with that same salt and iteration count.
            var hashedPasswordV3 = manicTimeUser.HashedPassword;
            (var passwordHashIterations, var salt, var containedHash) = GetDecodedPasswordParams(hashedPasswordV3);
            var password = PasswordStringHasher.HashPassword(containedHash, salt, passwordHashIterations);

            var updatedUser = ReplaceUserDataWithImportData(manicTimeUser, password, passwordHashIterations, salt, user);

            // ShouldBeDeleted is nullable, so only an explicit true sets Deleted.
            if (updatedUser.ShouldBeDeleted == true)
            {
                updatedUser = updatedUser with
                {
                    Deleted = true,
                };
            }

            try
            {
                await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            catch (DbConcurrencyException e)
            {
                // The warning is logged and the exception rethrown, so the caller still sees the
                // failed save.
                _logger.Warning(e, $"Error during user save in {nameof(UserService)}.{nameof(ImportAsync)}(v3). The user entry was most probably modified by another thread. The restart should fix the issue.");
                throw;
            }

            // Returns the record that was sent to SaveAsync, not a value read back from the
            // database.
            return updatedUser;
        }
        #endregion
    }
}
