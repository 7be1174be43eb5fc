/*
 * Clears password resets older than one day by loading every user, filtering them in memory, and
 * saving each match back with its reset removed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Class responsible for working with users
/// </summary>
public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
      using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");

      var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken: cancellationToken).ConfigureAwait(false);
      // A reset counts as expired only when both the secret and the date are set and more than one
      // day has passed: 30 hours gives 1.25 days and is removed, 20 hours stays.
      var usersWithExpiredPasswordsResets =
        users.Where(a => a.PasswordResetSecret != null && a.PasswordResetDate != null && _timeProvider.GetUtcDateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1);

      // The filter is lazy, so it runs during this loop, reading the clock again for each user.
      foreach (var user in usersWithExpiredPasswordsResets)
        await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
    }
}
