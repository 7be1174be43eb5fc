/*
 * Resolves usernames that clash when case is ignored, and resets user passwords.
 * RenameDuplicateUsernames loads every user, keeps one user per clashing name and saves the others
 * under an "_old" name. Both reset methods look up one user by type and key, hash the new
 * password, encrypt the token and cookie secret with TripleDesCipher, and save the result. The
 * plain reset also requires the stored reset secret to decrypt to the supplied one.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.RenameDuplicateUsernames");

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Users with null or empty names are skipped. Grouping ignores case, so "Ann" and "ann"
        // fall into one set, and only sets with more than one user go on to renaming.
        var userSets = users
            .Where(x => !string.IsNullOrEmpty(x.Username))
            .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray())
            .Where(x => x.Value.Length > 1);

        foreach (var (username, userSet) in userSets)
        {
            // Under Windows authentication, the account found for the name picks which user keeps
            // it. Otherwise, or when no user in the set has that key, the first user in the set
            // keeps it.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
            var activeUser =
                windowsUser is not null ? userSet.SingleOrDefault(x => x.UserKey == windowsUser.UserKey) ?? userSet[0] : userSet[0];

            // Each renamed user keeps its own casing. With three "ann" users and the first kept,
            // the others become "ann_old" at index 0 and "ann_old1" at index 1.
            var index = 0;
            foreach (var user in userSet.Where(x => x.UserKey != activeUser.UserKey))
            {
                var oldUsername = $"{user.Username}_old{(index == 0 ? "" : index.ToString())}";
                await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");
                index++;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.ResetPasswordAsync");

        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var serverUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        // No match yields null, and more than one match makes SingleOrDefault throw.
        var user = serverUsers.SingleOrDefault();
        // Nothing is saved and null is returned when there is no user, no stored reset secret, or
        // a decrypted secret that differs from the supplied one.
        if (user?.PasswordResetSecret is null || TripleDesCipher.Decrypt(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var serverUser = user.ResetPassword(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profilerScope = Profiler.Task("UserService.ResetPasswordHardAsync");

        // Unlike ResetPasswordAsync, no reset secret is needed, so any user matching the type and
        // key is reset.
        if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var serverUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        var user = serverUsers.SingleOrDefault();
        if (user == null)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var serverUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
        // The caller receives whatever SaveAsync returns for the updated user.
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }
}
