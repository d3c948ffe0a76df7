/*
 * Clears stale user data from the user store in two separate routines. The first loads every user,
 * including those marked as deleted, and runs RemoveAllUserReferences on each deleted one. The
 * second finds users whose password reset has lapsed and saves each one back without its reset
 * data. Both run inside a profiler task and handle users one at a time, awaiting each call before
 * the next.
 */
using System.Linq;
using Oblatix.ManicTime.Server.AppConfiguration;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.TotpMultiFactorAuthentication;
using Microsoft.Extensions.Options;
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Cookies;
using Oblatix.ManicTime.Shared.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.ServerNotifications;
using Oblatix.ManicTime.Shared.ServerNotifications.EventArgs;
using Oblatix.ManicTime.Shared.TimeSheets;
using Oblatix.ManicTime.Shared.TimeSheets.WorkDays;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.Logging;
using Elfo.Serialization.Compression;
using Oblatix.ManicTime.Security;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.UserManagement;
using Oblatix.ManicTime.Server.ServerNotificationSystem;
using Oblatix.ManicTime.Shared.AppSettings.Security;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Registration;
using Oblatix.ManicTime.Shared.Teams.UserGroups;
using Oblatix.ManicTime.Shared.Users.Management;
using Oblatix.ManicTime.Shared.Users.UserAuditLog;
using Oblatix.ManicTime.Server.WorkDaysHandling;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllDeletedUserReferences(
        CancellationToken cancellationToken
    )
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllDeletedUserReferences)}");

        // The query is widened with IncludeMarkedAsDeleted so that deleted users can appear in the
        // result. The Where below then keeps only those flagged Deleted.
        var users = await
            _userDatabase
            .GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
            .ConfigureAwait(false);

        foreach (var user in users.Where(a => a.Deleted))
        {
            // Calls are awaited in sequence, so a failure stops the loop and leaves the remaining
            // deleted users untouched.
            await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
        }
    }
    
    public async Task RemoveAllExpiredPasswordResetsAsync(
        CancellationToken cancellationToken
    )
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");

        // This uses the plain All query, without the deleted-user widening used above.
        var users = await
            _userDatabase
            .GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

        // Where is lazy, so this filter runs during the foreach below and reads the clock once per
        // user.
        var usersWithExpiredResets = users.Where(
            a =>
            {
                if (a.PasswordResetSecret != null)
                {
                    if (a.PasswordResetDate.HasValue)
                    {
                        var now = _timeProvider.GetUtcDateTimeNow();
                        var span = now.Subtract(a.PasswordResetDate.Value);
                        // A reset made at 10:00 and checked at 11:00 the next day spans 25 hours,
                        // which is about 1.04 days, so it has expired. A span of exactly 24 hours
                        // is 1.0 days and is kept.
                        return span.TotalDays > 1;
                    }

                    // A reset secret with no date is always treated as expired.
                    return true;
                }

                return false;
            }
        );
        
        foreach (var user in usersWithExpiredResets)
        {
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }
}
