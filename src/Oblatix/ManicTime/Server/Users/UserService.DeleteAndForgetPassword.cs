/*
 * Handles the destructive parts of user management. It soft-deletes a user by saving a deleted
 * copy and then removing the user's references. It records a password reset by storing an
 * encrypted reset secret and date on a matching user. Two private helpers strip a user id from
 * custom work-time settings and delete timelines that the user created.
 */
namespace Oblatix.ManicTime.Server.Users
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Oblatix.ManicTime.Server.Settings;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AppSettings;
    using Oblatix.ManicTime.Shared.Helpers;
    using Oblatix.ManicTime.Shared.Multitenancy;
    using Oblatix.ManicTime.Shared.Profiling;
    using Oblatix.ManicTime.Shared.Users;

    public partial class UserService : IUserService
    {
        /// <summary>
        /// Looks the user up by id and returns quietly if none is found or the user is already
        /// deleted, so calling it again does nothing.
        /// </summary>
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(Delete));

            var users = await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the query ever returns more than one user.
            var user = users.SingleOrDefault();
            if (user == null || user.Deleted)
            {
                return;
            }

            // The copy returned by SaveAsync, not the pre-save object, is the one passed on for
            // reference removal.
            user = await this._userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

            await this.RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ForgetPasswordAsync));

            // A reset needs both a secret and a date; if either is missing it throws instead of
            // returning null.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var users = await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // Returns null when no user matches or the user has a non-empty LockSecret, so callers
            // must handle a null result.
            if (user == null || !string.IsNullOrEmpty(user.LockSecret))
            {
                return null;
            }

            // The reset secret is stored only in encrypted form. Reading .Value is valid because
            // the date was checked for null above.
            var newUser = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

            return await this._userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }

        private async Task CleanWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            var settings = this._globalAppSettings.GetSnapshot();

            IGlobalAppSettingsUpdater updater;
            // The tenant-scoped updater is used only when OpenIdConnect and multitenancy are both
            // on; every other case uses the global-scope updater. Both are obtained without
            // honouring the caller's token.
            if (settings.AuthenticationType() == "OpenIdConnect" && settings.MultitenancyEnabled())
            {
                updater = await this._globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            }
            else
            {
#pragma warning disable CS0612 // Type or member is obsolete
                updater = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
#pragma warning restore CS0612 // Type or member is obsolete
            }

            // The updater is disposed on every path, including the early return when nothing
            // matches. Changes are committed only when at least one entry was removed.
            using (updater)
            {
                var customWorkTimes = updater.GetWorkTimeCustomWorkTime();

                var userCustomWorkTimes = customWorkTimes.Where(x => x.ManicTimeUsers.ExceptNull().Contains(userId)).ToArray();
                if (!userCustomWorkTimes.Any())
                {
                    return;
                }

                customWorkTimes.RemoveRange(userCustomWorkTimes);
                updater.SetWorkTimeCustomWorkTime(customWorkTimes);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await this._timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // Timelines created by this user are deleted one after another, each with the reason
            // "DeleteUser".
            foreach (var timeline in timelines.Where(x => x.CreatedByUserId == userId))
            {
                await this._timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
