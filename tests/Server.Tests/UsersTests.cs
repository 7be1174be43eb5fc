/*
 * Exercises the user service end to end on a fresh TestServer per test. It covers inviting locked
 * users and unlocking them, seat limits, the lock and password reset flows and the expiry of reset
 * requests. It also covers changes to e-mail, mail error and primary team, deletion with its
 * references, renaming duplicate names, creation from a Windows source, allowed operations and
 * user visibility. The helpers resolve services from the test container on each use and read
 * stored users straight from the user database.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.WorkTime;

namespace Server.Tests;

public class UsersTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// Resolved from the container on each access; the first access builds the container and starts
    /// its services.
    /// </summary>
    private IUserService Users => _server.Get<IUserService>();
    private IUserDatabase Database => _server.Get<IUserDatabase>();

    public void Dispose() => _server.Dispose();

    private async Task<ServerUser> InviteAsync(string email, string lockSecret = "invite-secret")
    {
        // The e-mail is the user name, the display name is derived from it, and the lock secret
        // marks the invitation.
        return await Users.CreateUserAsync(Users.CreateUserSource(email, "Name " + email, lockSecret: lockSecret), _ct);
    }

    private async Task<ServerUser> InviteAndUnlockAsync(string email)
    {
        await InviteAsync(email);
        // Unlocks with the same secret the invite used and sets the credentials; the result is
        // non-null when the secret matches.
        return (await Users.UnlockUserAsync(Users.CreateUserSource(email, password: "pass", token: "t", cookieSecret: "c", lockSecret: "invite-secret"), _ct))!;
    }

    /// <summary>
    /// The default query includes archived users but not ones marked as deleted.
    /// </summary>
    private async Task<ServerUser> StoredAsync(int userId) => (await Database.GetAsync(UserDatabaseQuery.All.WithUserId(userId), _ct)).Single();

    [Fact]
    public async Task InvitedUserIsStoredLockedAndUnlocksWithItsSecret()
    {
        var invited = await InviteAsync("ann@example.com");
        Assert.NotNull(invited.LockSecret);
        // The stored lock secret differs from the given text, so it is kept in another form.
        Assert.NotEqual("invite-secret", invited.LockSecret);
        Assert.Null(invited.Password);
        Assert.Equal("ann@example.com", invited.UserKey);

        // A wrong secret gives null instead of throwing.
        Assert.Null(await Users.UnlockUserAsync(Users.CreateUserSource("ann@example.com", password: "p", token: "t", cookieSecret: "c", lockSecret: "wrong"), _ct));
        // A different case in the e-mail still finds the user, because the key is lower-cased.
        var unlocked = await Users.UnlockUserAsync(Users.CreateUserSource("Ann@example.com", password: "pass", token: "t", cookieSecret: "c", lockSecret: "invite-secret"), _ct);

        var stored = await StoredAsync(unlocked!.UserId);
        Assert.Null(stored.LockSecret);
        // The stored password is a hash checked with PasswordHasher, not the plain text.
        Assert.True(_server.Get<PasswordHasher>().VerifyPassword(stored.Password!, "pass"));
        Assert.False(stored.Archived);
    }

    [Fact]
    public async Task InviteRefusesBadInputAndArchivesUsersPastTheSeats()
    {
        // An empty lock secret and an address that is not a valid e-mail are both refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync("ann@example.com", lockSecret: ""));
        await Assert.ThrowsAsync<ArgumentException>(() => InviteAsync("not an e-mail"));

        Assert.False((await InviteAsync("ann@example.com")).Archived);
        // With these test settings, the first user fills the seats.
        Assert.False(await Users.HasAvailableSeatsAsync(_ct));
        // An invite past the seats still succeeds but returns an archived user.
        Assert.True((await InviteAsync("bob@example.com")).Archived);
    }

    [Fact]
    public async Task LockForgetAndResetPassword()
    {
        var user = await InviteAndUnlockAsync("ann@example.com");
        // Locking needs a lock secret.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.LockUserAsync(Users.CreateUserSource("ann@example.com"), _ct));
        Assert.NotNull((await Users.LockUserAsync(Users.CreateUserSource("ann@example.com", lockSecret: "again"), _ct)).LockSecret);
        // A locked user cannot ask for a password reset.
        var forget = (ManicTimeUser)Users.CreateUserSource("ann@example.com", passwordResetSecret: "reset");
        forget.PasswordResetDate = DateTime.UtcNow;
        // The result is null because the user is locked; the reset date is set on the source
        // first, since a missing date is refused.
        Assert.Null(await Users.ForgetPasswordAsync(forget, _ct));

        await Users.UnlockUserAsync(Users.CreateUserSource("ann@example.com", password: "p", token: "t", cookieSecret: "c", lockSecret: "again"), _ct);
        Assert.NotNull((await Users.ForgetPasswordAsync(forget, _ct)).PasswordResetSecret);
        // A fresh source leaves PasswordResetDate null, which is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync((ManicTimeUser)Users.CreateUserSource("ann@example.com", passwordResetSecret: "reset"), _ct));

        // The positional arguments are e-mail, display name, password, token and cookie secret; a
        // wrong reset secret gives null.
        Assert.Null(await Users.ResetPasswordAsync((ManicTimeUser)Users.CreateUserSource("ann@example.com", "Ann", "new", "t", "c", passwordResetSecret: "wrong"), _ct));
        var reset = await Users.ResetPasswordAsync((ManicTimeUser)Users.CreateUserSource("ann@example.com", "Ann", "new", "t", "c", passwordResetSecret: "reset"), _ct);
        // A successful reset clears the reset secret.
        Assert.Null(reset!.PasswordResetSecret);
        Assert.True(_server.Get<PasswordHasher>().VerifyPassword((await StoredAsync(user.UserId)).Password!, "new"));

        // The hard reset needs no reset secret.
        var hard = await Users.ResetPasswordHardAsync((ManicTimeUser)Users.CreateUserSource("ann@example.com", "Ann", "hard", "t", "c"), _ct);
        Assert.True(_server.Get<PasswordHasher>().VerifyPassword(hard!.Password!, "hard"));
    }

    [Fact]
    public async Task RemoveExpiredPasswordResetsKeepsRecentOnes()
    {
        await InviteAndUnlockAsync("ann@example.com");
        var old = (ManicTimeUser)Users.CreateUserSource("ann@example.com", passwordResetSecret: "reset");
        // A reset two days old counts as expired, while one dated now is kept.
        old.PasswordResetDate = DateTime.UtcNow.AddDays(-2);
        var user = await Users.ForgetPasswordAsync(old, _ct);
        await Users.RemoveAllExpiredPasswordResetsAsync(_ct);
        Assert.Null((await StoredAsync(user.UserId)).PasswordResetSecret);

        // The same source object is reused, with its date moved to now.
        old.PasswordResetDate = DateTime.UtcNow;
        await Users.ForgetPasswordAsync(old, _ct);
        await Users.RemoveAllExpiredPasswordResetsAsync(_ct);
        Assert.NotNull((await StoredAsync(user.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task DeactivateChangeEmailMailErrorAndPrimaryTeam()
    {
        var user = await InviteAsync("ann@example.com");
        await Users.SetMailErrorAsync(user.UserId, "bounced", _ct);
        Assert.Equal("bounced", (await StoredAsync(user.UserId)).MailError);
        // Unknown user id 99 throws ArgumentException here, while ChangeUserEmailAsync throws
        // NotFoundException and SetPrimaryTeamAsync returns null.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(99, "x", _ct));

        // The new address keeps its case as the user name, and a lookup by that address still
        // finds the user.
        await Users.ChangeUserEmailAsync(user.UserId, "Anna@Example.com", _ct);
        Assert.Equal("Anna@Example.com", (await StoredAsync(user.UserId)).Username);
        Assert.Equal(user.UserId, (await Users.GetAsync(Users.CreateUserSource("Anna@Example.com"), _ct))?.UserId);
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(99, "x@example.com", _ct));

        Assert.Equal(3, (await Users.SetPrimaryTeamAsync(user.UserId, 3, _ct))!.PrimaryTeamId);
        Assert.Null(await Users.SetPrimaryTeamAsync(99, 3, _ct));

        Assert.True((await Users.DeactivateAsync(await StoredAsync(user.UserId), _ct))!.Archived);
        // The copy differs only in its user key and gives null, so the user is looked up by key.
        Assert.Null(await Users.DeactivateAsync(user with { UserKey = "nobody" }, _ct));
    }

    [Fact]
    public async Task DeletingAUserRemovesItsReferences()
    {
        var user = await InviteAndUnlockAsync("ann@example.com");
        var other = await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "bob@example.com", "bob@example.com", "Bob", null, null, null, null, null, 0, null), _ct);
        // A role, a team and the custom work time reference both users; only the first has leave,
        // annual leave, a notification and a user-scope setting.
        await _server.Get<ServerRoleDatabase>().SaveAsync(new ServerRole("administrators", "Administrators", [user.UserId, other.UserId], []), _ct);
        await _server.Get<TeamDatabase>().SaveAsync(new Team(1, "Team", [new(user.UserId), new(other.UserId)]), _ct);
        await _server.Get<LeaveService>().SaveAsync(new Leave(1, user.UserId, new DateOnly(2026, 1, 2)), _ct);
        await _server.Get<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(1, user.UserId, 2026, 20), _ct);
        await _server.Get<NotificationService>().SaveAsync(new Notification(1, user.UserId, "hi"), _ct);
        using (var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync(_ct))
        {
            // Each custom work time lists a single user, so deleting that user removes its entry.
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTime("short", [user.UserId], [4]), new CustomWorkTime("long", [other.UserId], [9])]);
            await updater.CommitAsync(_ct);
        }
        using (var updater = await _server.AppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), _ct))
        {
            updater.Set("theme", "dark");
            await updater.CommitAsync(_ct);
        }

        // Delete removes the user and its references; DeleteAsync below does the same for the
        // second user.
        await Users.Delete(user.UserId, _ct);

        // The user is gone even with IncludeMarkedAsDeleted, so it was removed and not only
        // marked.
        Assert.Empty(await Database.GetAsync((UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }).WithUserId(user.UserId), _ct));
        Assert.Equal([other.UserId], (await _server.Get<ServerRoleDatabase>().GetAllAsync(_ct)).Single().Users);
        Assert.Equal([other.UserId], (await _server.Get<TeamDatabase>().GetAllAsync(_ct)).Single().Members.Select(a => a.UserId));
        Assert.Empty(await _server.Get<LeaveService>().GetAllAsync(_ct));
        Assert.Empty(await _server.Get<AnnualLeaveDatabase>().GetAllAsync(_ct));
        Assert.Empty(await _server.Get<NotificationService>().GetAllAsync(_ct));
        Assert.Equal(["long"], _server.AppSettings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(a => a.Name));
        Assert.Null(_server.AppSettings.GetSnapshot(SettingsScopes.User(user.UserId)).Get<string>("theme"));

        await Users.DeleteAsync(other.UserId, _ct);
        Assert.Empty(await Database.GetAllUsersAsync(_ct));
        // The role is kept, with an empty user list.
        Assert.Empty((await _server.Get<ServerRoleDatabase>().GetAllAsync(_ct)).Single().Users);
    }

    [Fact]
    public async Task RemovingDeletedUserReferencesAndRenamingDuplicates()
    {
        // Delete() marks the record before it is first saved, giving a user already flagged as
        // deleted.
        var deleted = await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "a@example.com", "a@example.com", "A", null, null, null, null, null, 0, null).Delete(), _ct);
        await _server.Get<LeaveService>().SaveAsync(new Leave(1, deleted.UserId, new DateOnly(2026, 1, 2)), _ct);
        // The leave of the marked user is removed by the reference cleanup.
        await Users.RemoveAllDeletedUserReferencesAsync(_ct);
        Assert.Empty(await _server.Get<LeaveService>().GetAllAsync(_ct));

        // User names that differ only in case count as duplicates.
        var first = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-1", "joe", "Joe", null, null, null, null, null, 0, null), _ct);
        var second = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-2", "JOE", "Joe", null, null, null, null, null, 0, null), _ct);
        var third = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-3", "joe", "Joe", null, null, null, null, null, 0, null), _ct);
        await Users.RenameDuplicateUsernames(_ct);
        // The first user keeps its name; the second gets "_old" and the third "_old1" added to its
        // own name, with its case kept.
        Assert.Equal(["joe", "JOE_old", "joe_old1"], new[] { first, second, third }.Select(a => StoredAsync(a.UserId).Result.Username));
    }

    [Fact]
    public async Task GetOrCreateUsersFromTheirSource()
    {
        // The callback gives the details that fill the display name and e-mail on creation.
        var source = new WindowsUser("S-1-5-21-1", @"DOMAIN\joe", (_, _) => Task.FromResult<UserDetails?>(new UserDetails("Joe", "joe@example.com")));
        var created = await Users.GetOrCreateUserAsync(source, _ct);
        Assert.False(created.Existed);
        Assert.Equal(("Joe", "joe@example.com"), (created.ServerUser.DisplayName, created.ServerUser.Email));

        // Same key, a new name and no details callback: the stored user is found by key and its
        // user name is updated.
        var renamed = new WindowsUser("S-1-5-21-1", @"DOMAIN\joseph");
        var users = await Users.GetOrCreateUsersAsync([renamed], _ct);
        Assert.Equal(created.ServerUser.UserId, users.Single().UserId);
        Assert.Equal(@"DOMAIN\joseph", users.Single().Username);
        // Without details, the display name is the empty string.
        Assert.Equal("", (await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-2", @"DOMAIN\ann"), _ct)).ServerUser.DisplayName);

        // A ManicTime-type user that is not stored is not created from its source.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(Users.CreateUserSource("nobody@example.com"), _ct));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheUserAndTheSeats()
    {
        var admin = await InviteAndUnlockAsync("ann@example.com");
        var invited = await InviteAsync("bob@example.com");

        // Acting on itself, the admin is not offered Delete.
        Assert.DoesNotContain(ServerUserOperation.Delete, await Users.GetAllowedOperationsAsync(admin, admin.UserId, _ct));
        // An unstored copy that is unarchived and unlocked is offered Lock.
        Assert.Contains(ServerUserOperation.Lock, await Users.GetAllowedOperationsAsync(await InviteAsync("x@example.com") with { Archived = false, LockSecret = null }, admin.UserId, _ct));
        // The second user is archived: no seat is free without a license, so it can't be activated.
        Assert.Equal([ServerUserOperation.Delete], await Users.GetAllowedOperationsAsync(invited, admin.UserId, _ct));
        // CheckAllowedOperationsAsync answers for one operation and agrees with the list above.
        Assert.True(await Users.CheckAllowedOperationsAsync(invited, admin.UserId, ServerUserOperation.Delete, _ct));
        Assert.False(await Users.CheckAllowedOperationsAsync(invited, admin.UserId, ServerUserOperation.Activate, _ct));
    }

    [Fact]
    public async Task VisibleUsersDependOnTheViewUsersRight()
    {
        var ids = new List<int>();
        foreach (var name in new[] { "a", "b", "c", "d" })
        {
            ids.Add((await Database.SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name, null, null, null, null, null, 0, null), _ct)).UserId);
        }
        // The first user holds ViewUsers only within team 1; team 2 gives it plain membership.
        await _server.Get<TeamDatabase>().SaveAsync(new Team(1, "Led", [new(ids[0], Operations: [Operation.ViewUsers]), new(ids[1])]), _ct);
        await _server.Get<TeamDatabase>().SaveAsync(new Team(2, "Member", [new(ids[0]), new(ids[2])]), _ct);
        var me = await StoredAsync(ids[0]);
        var factory = _server.Get<IUserContextScopeFactory>();

        using (factory.Create(new UserContext(me, new AuthorizationToken([Operation.ViewUsers]), SettingsScopes.User(me.UserId))))
        {
            // With ViewUsers in the token, every user is visible, in the order they were saved.
            Assert.Equal(ids, (await _server.Get<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync(_ct)).Select(a => a.UserId));
        }
        using (factory.Create(new UserContext(me, AuthorizationToken.NotSet, SettingsScopes.User(me.UserId))))
        {
            var checker = _server.Get<VisibleUsersChecker>();
            // Without it, only the user itself and the other member of the team where it holds
            // ViewUsers are visible; team 2's member and the unrelated user are not.
            Assert.Equal([ids[0], ids[1]], (await checker.GetAllUsersVisibleToCurrentUserAsync(_ct)).Select(a => a.UserId));
            // Asking for an id outside that set gives nothing.
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([ids[3]], _ct));
        }
    }
}
