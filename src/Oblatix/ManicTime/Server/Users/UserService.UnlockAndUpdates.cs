/*
 * Updates stored user records. It can record a mail error, set a primary team, unlock a locked
 * user with new credentials, and refresh names from Active Directory. Each update loads the user
 * from _userDatabase, applies a change method on the user, and saves that method's result.
 * Unlocking checks the supplied lock secret against the decrypted stored one before any
 * credentials are written.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);
		var user = users.SingleOrDefault();
		if (user == null)
		{
			throw new ArgumentException($"User with id {userId} could not be found.");
		}
		// Only "ManicTime" users with a non-empty lock secret accept a mail error; every other
		// case throws rather than returning.
		if (user.UserType != "ManicTime")
		{
			throw new InvalidOperationException("Invalid user type");
		}
		if (String.IsNullOrEmpty(user.LockSecret))
		{
			throw new InvalidOperationException("Invalid user active status.");
		}
		user = user.SetMailError(mailError);
		await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
		var user = users.SingleOrDefault();
		// Unlike SetMailErrorAsync, an unknown id returns null instead of throwing.
		if (user == null)
		{
			return null;
		}
		user = user.SetPrimaryTeamId(primaryTeamId);
		var savedUser = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		return savedUser;
	}

	public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// The cast throws InvalidCastException for any source that is not a ManicTimeUser.
		var manicTimeUser = (ManicTimeUser)user;
		if (String.IsNullOrEmpty(manicTimeUser.LockSecret) || String.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || String.IsNullOrEmpty(manicTimeUser.CookieSecret))
		{
			throw new ArgumentException("UnlockUser arguments are missing.");
		}

		// This lookup uses CancellationToken.None, so only the later save observes
		// cancellationToken.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false);
		var possibleUser = users.SingleOrDefault();
		// Null is returned both when no user has this type and key and when the secrets differ, so
		// callers cannot tell the two apart.
		if (possibleUser is not { LockSecret: not null } || !LockSecretMatches(TripleDesCipher.Decrypt(possibleUser.LockSecret), manicTimeUser.LockSecret))
		{
			return null;
		}

		// The password is kept only as a hash, while the token and cookie secret are encrypted so
		// they can be decrypted later.
		var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
		var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
		var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
		var unlockedUser = possibleUser.Unlock(passwordHash, token, cookieSecret);
		var savedUser = await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);

		return savedUser;
	}

	private static bool LockSecretMatches(string? storedSecret, string suppliedSecret)
	{
		if (storedSecret == null)
		{
			return false;
		}
		// FixedTimeEquals takes time that does not depend on where the bytes differ, and inputs of
		// different length return false.
		return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(suppliedSecret));
	}

	public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
		// Users are updated one at a time, each awaited before the next starts.
		foreach (var user in users)
		{
			await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}
}
