/*
 * Manages user records in the user database by resolving many user sources, checking the license
 * seat limit, locking one user with an encrypted secret and clearing references left by deleted
 * users. Work on several users is done sequentially, awaiting each before the next.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
			{
				var result = new List<ServerUser>();
				// Sources resolve one at a time in input order, so an empty input yields an empty
				// array.
				foreach (var user in userSources)
				{
					var r = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
					result.Add(r.ServerUser);
				}
				return result.ToArray();
			}
		}

		public async Task<bool> HasAvailableSeatsAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetLicense();
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
			var userCount = users.Length;
			// Archived users are not counted. Without a license the limit is one seat, and with
			// MaxUsers 5 and 5 users the result is false.
			return userCount < (license?.Value.MaxUsers ?? 1);
		}

		public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				var u = (ManicTimeUser)user;
				if (string.IsNullOrEmpty(u.LockSecret))
					throw new System.ArgumentException("LockUser arguments are missing.");

				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(u.UserType, u.UserKey), cancellationToken).ConfigureAwait(false);
				// Several matches make SingleOrDefault throw, and no match returns null.
				var serverUser = users.SingleOrDefault();
				if (serverUser == null)
					return null;
				// Only the encrypted secret is stored.
				return await _userDatabase.SaveAsync(serverUser.Lock(TripleDesCipher.Encrypt(u.LockSecret)), cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
			{
				var all = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
				// Deleted users appear here only because the query includes records marked as
				// deleted.
				var deletedUsers = all.Where(a => a.Deleted);
				foreach (var deletedUser in deletedUsers)
				{
					await RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
