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
using Oblatix.ManicTime.Server.Extensions;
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
using Oblatix.ManicTime.Shared.Resources;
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
            _licenseReader = serviceProvider.GetRequiredService<LicenseLoader>();
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            // The user row is deleted first; timeline retention cleanup then runs for the same id
            // in its own scope.
            await _userDatabase.DeleteAsync(userId);
            await TimelineRetentionTask.RemoveUser(userId, _userContextScopeFactory, _serverRoleDatabase, _logger, cancellationToken);
        }

        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await _annualLeaveDatabase.RemoveDeletedUserReferences(cancellationToken);
            await _assignmentUpdaterFactory.RemoveDeletedUserReferences(cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var retryPolicy = AsyncPolicyFactory.Create();

            var usersList = users.ToList();

            // Compute SIDs and usernames
            var userSidAndNames = new (string Sid, string Username)[usersList.Count];
            // First pass: built-in users keep their fixed name and no SID, and others get a SID
            // from their account name (null when it cannot be converted). The arrays stay
            // index-aligned with usersList so the second pass can pair them.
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

            // All users are resolved in a single lookup, and the result set is disposed when the
            // method returns.
            using var windowsUsers = _windowsUserFinder.FindUsers(userSidAndNames);

            for (int i = 0; i < usersList.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var user = usersList[i];
                var (sid, username) = userSidAndNames[i];
                var userSource = UserSourceFactory.Create(user);

                // User in AD or local system
                var result = windowsUsers.GetResult(sid, username);

                // Users not found in the directory or on the local machine are left unchanged.
                if (result == null)
                {
                    continue;
                }

                var details = result.Value;
                // A local user with no username takes the full name from the lookup; an existing
                // username is never overwritten.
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
                // E-mail is overwritten for every user found, local or not, even if the lookup
                // returns an empty value.
                user.Email = details.Email;
                await _userDatabase.UpdateAsync(user.ToEditableCopy(), retryPolicy, cancellationToken);
            }
        }

        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var retryPolicy = AsyncPolicyFactory.Create();
            var duplicates = await _userDatabase.GetDuplicateUsernamesAsync();
            foreach (var duplicate in duplicates)
            {
                // Empty groups are skipped so that duplicate[0] below is never read out of range.
                if (duplicate.Count == 0)
                {
                    continue;
                }

                // Skip Active Directory users
                var nonAdDuplicates = duplicate.Where(a => !UserGuidConverter.IsAdUserGuid(a.UserGuid)).ToList();
                if (nonAdDuplicates.Count == 0)
                {
                    continue;
                }

                // Whether the new name must avoid clashes with server-sourced users is decided
                // from the first user of the whole group, not the first non-AD one.
                var username = GetUniqueUsername(nonAdDuplicates[0].Username, duplicate[0].Source != UserLoginSource.ManicTimeServer);

                // Rename the first user
                var first = nonAdDuplicates[0];
                first.Username = username;
                await _userDatabase.UpdateAsync(first, retryPolicy, cancellationToken);

                // Switch rest to aliases
                for (int i = 1; i < nonAdDuplicates.Count; i++)
                {
                    var user = nonAdDuplicates[i];
                    await UserFinder.UpdateUserAliasAsync(_userDatabase, user, username, null, true, retryPolicy, cancellationToken);

                    await ReplaceUserInEntitiesAsync(first, user, retryPolicy, cancellationToken);
                }
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            // The sources are enumerated once here by Task.WhenAll; each call takes the per-GUID
            // lock, so sources sharing a GUID resolve to the same user instead of racing.
            var tasks = userSources.Select(u => GetOrCreateUserAsync(u, cancellationToken));
            var users = await Task.WhenAll(tasks);

            // Null results are filtered out, but a result carrying a forbidden reason is kept, so
            // its User value lands in the array as it is; callers get one entry per non-null
            // result, not per source.
            return users.Where(u => u != null).Select(u => u.User).ToArray();
        }

        /// <summary>
        /// Serializes lookup-then-create per user GUID, so two concurrent first contacts from the
        /// same user cannot both miss the lookup and create the user twice. Different GUIDs still
        /// run in parallel.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            return await _getOrCreateUserLock.RunAsync(userSource.UserGuid.ToString(), async () =>
            {
                var result = await GetAsync(userSource, cancellationToken);
                if (result != null)
                {
                    return new GetOrCreateUserResult(result);
                }

                // Auto-creation is gated only after the lookup fails, so existing users still
                // resolve when the setting is off.
                if (!_globalAppSettings.EnableUserAutocreationForWindowsUsers)
                {
                    return new GetOrCreateUserResult(GetUserForbiddenReason.UserAutocreationDisabled);
                }

                result = await CreateUserAsync(userSource, cancellationToken);
                if (result != null)
                {
                    return new GetOrCreateUserResult(result);
                }

                return new GetOrCreateUserResult(GetUserForbiddenReason.Unknown);
            });
        }

        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            var user = await _userDatabase.GetFromUserSourceAsync(userSource);
            return user;
        }

        public async Task<ServerUser?> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            var user = new ServerUser
            {
                UserGuid = manicTimeUser.UserGuid,
                Username = manicTimeUser.Username,
                Source = UserSourceFactory.Create(manicTimeUser),
                Email = manicTimeUser.Email,
                DisplayName = manicTimeUser.DisplayName,
            };
            // A null result from the database means nothing was created, so none of the follow-up
            // steps below run and the caller sees GetUserForbiddenReason.Unknown.
            var result = await _userDatabase.CreateAsync(user);
            if (result == null)
            {
                return null;
            }

            // The timeline is named after and owned by the stored row, so it uses result.Id and
            // result.Username rather than the incoming source values.
            await _timelineService.CreateAsync(new Timeline
            {
                Name = result.Username,
                OwnerId = result.Id,
                Color = GetColor(result.Id),
                Source = TimelineSource.Local,
            });

            await CreateUserSourcesAsync(result);
            // Runs after the user sources are written, so the next context lookup for this GUID
            // reloads the new user instead of a cached miss.
            _userContextScopeFactory.InvalidateCacheEntry(result.UserGuid);

            await _notificationService.RebuildViewsAsync(_tagCombinationListDatabase);

            // The model log, lifecycle log and license call are started without being awaited;
            // creation does not wait for them and does not see their failures.
            _ = ModelLog.AddModifiedUserAsync(
                _timeProvider, result, ModifierUser.FromCurrentUserDuringSetup(_userContextScopeFactory),
                null, cancellationToken);

            _ = UserLifeCycleLog.AddUserLog(
                _timeProvider, new UserLifeCycleLog.CreatedDto(result.UserGuid, result.Username, result.Source),
                ModifierUser.FromCurrentUserDuringSetup(_userContextScopeFactory),
                cancellationToken: cancellationToken);

            _ = _licenseReader.KeeperAsync(cancellationToken);

            // Clears leave and assignment references to deleted users, the same two steps as
            // RemoveAllDeletedUserReferencesAsync.
            await _annualLeaveDatabase.RemoveDeletedUserReferences(cancellationToken);
            await _assignmentUpdaterFactory.RemoveDeletedUserReferences(cancellationToken);

            return result;
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // The user is matched in memory against the full list from GetAsync(1), not with a
            // keyed query.
            var serverUser = UserFinder.TryFind(await _userDatabase.GetAsync(1).ToArrayAsync(cancellationToken), user);
            if (serverUser == null)
            {
                return null;
            }

            var locked = await _userDatabase.SetLockedAt(serverUser.Id, null, cancellationToken);
            // The cached user context is dropped so the new lock state applies on the next request
            // rather than after the cache expires.
            _userContextScopeFactory.InvalidateCacheEntry(serverUser.UserGuid);

            _ = UserLifeCycleLog.AddUserLog(
                _timeProvider, new UserLifeCycleLog.UnlockedDto(serverUser.UserGuid, serverUser.Username, serverUser.Source),
                ModifierUser.FromCurrentUser(_userContextScopeFactory),
                cancellationToken: cancellationToken);

            return locked;
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUser = UserFinder.TryFind(await _userDatabase.GetAsync(1).ToArrayAsync(cancellationToken), user);
            if (serverUser == null)
            {
                return null;
            }

            // Remember-me tokens are blacklisted before the lock time is set, so by the time the
            // account shows as locked, none of its server-managed tokens still work.
            await _userDatabase.BlacklistAllServerManagedRememberMeTokens(serverUser.Id, _tokenGenerator, _timeProvider, cancellationToken);

            // The lock time is the UTC now of the injected TimeProvider, so tests can control it.
            // Unlocking writes null instead.
            var locked = await _userDatabase.SetLockedAt(serverUser.Id, _timeProvider.GetUtcNow().DateTime, cancellationToken);
            _userContextScopeFactory.InvalidateCacheEntry(serverUser.UserGuid);

            _ = UserLifeCycleLog.AddUserLog(
                _timeProvider, new UserLifeCycleLog.LockedDto(serverUser.UserGuid, serverUser.Username, serverUser.Source),
                ModifierUser.FromCurrentUser(_userContextScopeFactory),
                cancellationToken: cancellationToken);

            return locked;
        }

        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            var team = await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken);
            // Views are rebuilt after every team change, including when the primary team is
            // cleared with null.
            await _notificationService.RebuildViewsAsync(_tagCombinationListDatabase);
            return team;
        }
    }
}
