/*
 * Looks up server users by their source's user type and key, creating a record on first sign-in,
 * and works out which operations each user may perform. Get-or-create runs under a lock keyed by
 * type and key, so concurrent calls for the same identity are serialized. New users are archived
 * when the license limit is reached. Allowed operations depend on the authentication type, the
 * calling user and that license check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
namespace Oblatix.ManicTime.Server.Users;
public partial class UserService : IUserService
{
	public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperations(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
	{
		string authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
		// The license check runs once for the whole batch, not once per user.
		bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
		// Duplicate UserIds in the input make ToDictionary throw.
		return users.ToDictionary(user => user.UserId, user => usersOperationBuilder.GetAllowedOperations(user));
	}

	public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.GetAsync"))
		{
			UserDatabaseQuery query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
			ServerUser[] users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
			// SingleOrDefault returns null when nothing matches and throws if several records
			// share the type and key.
			return users.SingleOrDefault();
		}
	}

	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.GetOrCreateUserAsync"))
		using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
		{
			UserDatabaseQuery query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
			ServerUser[] users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
			ServerUser? user = users.SingleOrDefault();
			if (user == null)
			{
				// This is an exact type comparison, so subclasses of ManicTimeUser fall through to
				// creation.
				if (userSource.GetType() == typeof(ManicTimeUser))
				{
					throw new UserNotFoundException();
				}
				using (Profiler.Task("CreateUser"))
				{
					// Details may be null, in which case the name falls back to empty and the
					// email to null.
					UserDetails details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
					user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? "", details?.Email, null, null, null, null, 0, null);
					// Over the license limit the new user is still saved, but archived.
					if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
					{
						user = user.Archive();
					}
					user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
					// The false flag marks a newly created user, and the true flag at the end
					// marks an existing one.
					return new GetOrCreateUserResult(user, false);
				}
			}
			// An existing user's username is synced from the source, with null treated as empty.
			if (user.Username != (userSource.Username ?? ""))
			{
				user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(false);
			}
			return new GetOrCreateUserResult(user, true);
		}
	}
}
