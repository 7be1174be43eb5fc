/*
 * Deletes everything tied to one server user and then the user record itself. The first steps run
 * inside a user context scope built for that user, with no authorization token and the user's
 * settings scope. They remove timelines, server role memberships, leaves, notifications and annual
 * leaves. In multitenant mode they also clear the tenant's leave types, tag combination lists and
 * assignments. The remaining steps run after that scope closes: team membership, custom work time,
 * screenshots, per-user global settings and, outside multitenant mode, the user's assignments.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.WorkTime;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("UserService.RemoveAllUserReferences");
        // Only the calls inside this block run under the user context; the team, settings and
        // assignment steps below run after it is disposed.
        using (_userContextScopeFactory.Create(new(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            // server roles
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            // leaves
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
            // All annual leaves are loaded and filtered in memory by user id. The collection
            // expression copies the matches into an array before any of them are deleted.
            AnnualLeave[] leaves = [.. (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(l => l.UserId == user.UserId)];
            foreach (AnnualLeave annualLeave in leaves)
            {
                // Each delete passes CancellationToken.None, so the caller's token does not stop
                // this loop once it has begun.
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // These calls take no user id, so they act on the whole current tenant rather than
            // filtering by this user.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                // custom tag combination lists
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                // assignments
                var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                using (updater)
                {
                    // CommitAsync runs inside the using block, so the updater is disposed only
                    // after its deletions are committed.
                    updater.DeleteAll();
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // teams
        Team[] teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user as a member are saved, each as the team returned by
            // RemoveMember.
            if (team.Members.Any(s => s.UserId == user.UserId))
            {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }
        }

        // custom work time week settings for user
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        //screenshots
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        // global settings
        var globalAppSettingsUpdater = await _globalAppSettings
            .GetUpdaterAsync([new("User", user.UserId.ToString())], cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        using (globalAppSettingsUpdater)
        {
            // Every root key in the updater for the ("User", id) scope is deleted. Email report
            // cleanup then runs on the same updater, and a single commit persists both.
            var rootKeys = globalAppSettingsUpdater.GetAllRootKeys();
            foreach (var rootKey in rootKeys)
            {
                globalAppSettingsUpdater.Delete(rootKey);
            }

            EmailReportGlobalAppSettingsExtensions.CollectUserEmailReportGarbage(globalAppSettingsUpdater, user.UserId, _logger, _timeProvider);
            await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // custom assignments are also stored in global settings
        if (_multitenancySettings.Enabled == false)
        {
            // The updater is declared before the try block so that finally can dispose it. If
            // CreateAsync throws, it stays null and the null-conditional dispose does nothing.
            AssignmentUpdater? assignmentUpdater = null;
            try
            {
                assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                _ = assignmentUpdater.DeleteRange(assignment => assignment.UserId == user.UserId);

                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                assignmentUpdater?.Dispose();
            }
        }

        // The user record is deleted only after all the references above have been removed.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
