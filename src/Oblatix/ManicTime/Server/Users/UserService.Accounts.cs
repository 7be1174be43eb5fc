/*
 * Handles account operations for users: creating ManicTime-type users, deactivating users,
 * checking whether an operation on a user is allowed, and changing a user's email. Each method
 * reads or writes through _userDatabase. Changes are applied by keeping the value returned from
 * calls such as Archive, Deactivate, Update and ResetPasswordHard. CreateUserAsync and
 * HasPermissionAsync both check IsUserCountBelowLicenseLimitAsync, so the license user limit
 * shapes both new accounts and allowed operations.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Util;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<ServerUser> CreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.CreateUserAsync");

		// The direct cast throws InvalidCastException for any other IUserSource implementation.
		var manicTimeUser = (ManicTimeUser)userSource;
		if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) ||
			!manicTimeUser.ValidateEmail())
		{
			throw new ArgumentException("CreateUser arguments are invalid or missing.");
		}

		string lockSecret = TripleDesCipher.Encrypt(manicTimeUser.LockSecret!);
		var user = ServerUser.CreateNew("ManicTime", manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName,
			null, null, null, null, lockSecret, 1, null);

		// Reaching the limit does not reject the user; it is archived and then saved like any
		// other.
		bool isUserCountLimitNotReached = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		if (!isUserCountLimitNotReached)
		{
			user = user.Archive();
		}

		return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		// SingleOrDefault throws if more than one user matches the type and key, and returns null
		// when none does.
		ServerUser? user = (await _userDatabase
			.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
			.ConfigureAwait(false)).SingleOrDefault();
		if (user == null)
		{
			return null;
		}
		ServerUser deactivated = user.Deactivate();
		return await _userDatabase.SaveAsync(deactivated, cancellationToken).ConfigureAwait(false);
	}

	public async Task<bool> HasPermissionAsync(ServerUserOperation serverUserOperation, int currentUserId, ServerUser user,
		CancellationToken cancellationToken)
	{
		string authTypeString = _globalAppSettings.GetSnapshot().AuthenticationType();
		bool isUserCountLimitNotReached = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		var allowedOperationsBuilder = new UserAllowedOperationsBuilder(authTypeString, currentUserId, isUserCountLimitNotReached);
		// Returns true only if the requested operation is in the set of operations computed for
		// the target user.
		return new UsersAllowedOperationsBuilder(allowedOperationsBuilder)
			.GetAllowedOperations(user)
			.Contains(serverUserOperation);
	}

	public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");

		ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
			.ConfigureAwait(false);
		ServerUser? user = users.SingleOrDefault();
		if (user == null)
		{
			throw new NotFoundException($"User with id {userId} could not be found.");
		}

		// For ManicTime users the email becomes the username and, lowercased, the user key.
		// Windows users keep both, and the email goes in the fourth argument.
		switch (user.UserType)
		{
			case "ManicTime":
				user = user.Update(email, user.DisplayName, email.ToLowerInvariant(), null);
				break;
			case "Windows":
				user = user.Update(user.Username, user.DisplayName, user.UserKey, email);
				break;
			default:
				throw new UserNotFoundException();
		}

		// An existing password is kept, and two freshly generated tokens are encrypted and stored
		// with it.
		if (user.Password != null)
		{
			user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
				TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
		}

		// Passes CancellationToken.None, so the caller's token cannot cancel the save.
		await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
		_logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
	}
}
