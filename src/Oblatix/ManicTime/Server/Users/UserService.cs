/*
 * Maintains server user accounts: deleting a user along with their timeline retention data,
 * refreshing stored user details from a Windows account lookup, and merging accounts that share a
 * username. The Active Directory refresh runs in two passes: it first works out a SID and lookup
 * name for every user, then makes one batched lookup and saves each user that was found. Duplicate
 * merging keeps the first non-AD account of each group under a new unique name. The rest become
 * aliases of that name, and their data is reassigned to the kept account. Database writes in both
 * Windows-only methods share one retry policy per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly TimeProvider _timeProvider;
        private readonly LicenseLoader _licenseReader;

        public bool CanEditUsers { get { return true; } }

        public UserService(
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
            TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;
            // Resolved from the service provider rather than taken as a constructor parameter;
            // GetRequiredService throws InvalidOperationException if LicenseLoader is not
            // registered, so construction fails early.
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The user row is removed before retention cleanup; if this call throws, RemoveUser is
            // never reached.
            await _userDatabase.DeleteAsync(userId);
            await TimelineRetentionTask.RemoveUser(userId, _userContextScopeFactory, _serverRoleDatabase, _logger, cancellationToken);
        }

        /// <summary>
        /// Marks the method Windows-only, so the platform analyzer flags callers that are not
        /// guarded for Windows.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            // A single policy instance is reused for every UpdateAsync call in the loop below.
            var retryPolicy = AsyncPolicyFactory.Create();

            // Materialised once so the input is enumerated only once and index i matches the same
            // user in userSidAndNames in both loops.
            var usersList = users.ToList();

            // Compute SIDs and usernames
            var userSidAndNames = new (string Sid, string Username)[usersList.Count];
            // First pass: built-in users keep a null SID and use their predefined name. Other
            // users get a SID converted from their stored username, which stays null when the
            // conversion yields none.
            for (int i = 0; i < usersList.Count; i++)
            {
                var user = usersList[i];
                string? sid = null;
                string username;

                if (BuiltInUsers.TryCreateBuiltInUserDetails(user.UserGuid, out var builtInDetails))
                {
                    username = builtInDetails.Username;
                }
                else
                {
                    // Regular local, Windows, or network user
                    sid = AccountNameOrSidConverter.ConvertToSidOrNull(user.Username);
                    username = user.Username;
                }
                userSidAndNames[i] = (sid, username);
            }

            // One lookup covers all users; the result is disposed when the method exits, after
            // every update has been written.
            using var windowsUsers = _windowsUserFinder.FindUsers(userSidAndNames);

            for (int i = 0; i < usersList.Count; i++)
            {
                // Checked per user, so on cancellation the users already processed stay saved and
                // the rest are left untouched.
                cancellationToken.ThrowIfCancellationRequested();

                var user = usersList[i];
                var (sid, username) = userSidAndNames[i];
                var userSource = UserSourceFactory.Create(user);

                // User in AD or local system
                var result = windowsUsers.GetResult(sid, username);

                // A user the lookup did not find is neither changed nor saved.
                if (result == null)
                {
                    continue;
                }

                var details = result.Value;
                // Only a local user with an empty stored username takes the full directory name; a
                // non-empty local username is never replaced.
                if (userSource == ServerUserSource.Local && string.IsNullOrEmpty(user.Username))
                {
                    user.Username = details.FullUsername;
                }
                if (userSource != ServerUserSource.Local)
                {
                    // We only set display name for non-local users. Local users' display name can be configured from 
                    // Manic Time UI
                    user.DisplayName = details.DisplayName;
                }
                // An empty or missing directory e-mail never overwrites the stored one, local user
                // or not.
                if (!string.IsNullOrEmpty(details.Email))
                    user.Email = details.Email;
                // Every found user is written back, even when no field changed.
                await _userDatabase.UpdateAsync(user.ToEditableCopy(), retryPolicy, cancellationToken);
            }
        }

        /// <summary>
        /// Windows-only like the AD refresh; each group is handled independently, so a failure
        /// partway leaves earlier groups already merged.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var retryPolicy = AsyncPolicyFactory.Create();
            // Each returned group holds the users that share one username.
            var duplicates = await _userDatabase.GetDuplicateUsernamesAsync();
            foreach (var duplicate in duplicates)
            {
                // Skipping empty groups keeps duplicate[0] below from going out of range.
                if (duplicate.Count == 0)
                {
                    continue;
                }

                // Skip Active Directory users
                var nonAdDuplicates = duplicate.Where(a => !UserGuidConverter.IsAdUserGuid(a.UserGuid)).ToList();
                // Groups made up only of AD users are left as they are.
                if (nonAdDuplicates.Count == 0)
                {
                    continue;
                }

                // The new name is based on the first non-AD user's name. The flag is computed from
                // duplicate[0], which may be an AD user, and is true when its login source is not
                // ManicTimeServer.
                var username = GetUniqueUsername(nonAdDuplicates[0].Username, duplicate[0].Source != UserLoginSource.ManicTimeServer);

                // Rename the first user
                var first = nonAdDuplicates[0];
                first.Username = username;
                // The kept account is saved under the new name before any alias points at it.
                await _userDatabase.UpdateAsync(first, retryPolicy, cancellationToken);

                // Switch rest to aliases
                for (int i = 1; i < nonAdDuplicates.Count; i++)
                {
                    var user = nonAdDuplicates[i];
                    // Registers the duplicate's login as an alias of the kept account's new
                    // username.
                    await UserFinder.UpdateUserAliasAsync(_userDatabase, user, username, null, true, retryPolicy, cancellationToken);

                    // Runs after the alias update, so the duplicate's records end up attached to
                    // the kept account.
                    await ReplaceUserInEntitiesAsync(first, user, retryPolicy, cancellationToken);
                }
            }
        }
    }
}
