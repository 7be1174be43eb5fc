/*
 * Checks merging a timeline into the owner's server tag timeline, primary team upkeep when teams
 * are saved, timeline error messages and grouping by primary team. Each test gets its own
 * TestServer, because xUnit builds a new class instance per test, and Dispose removes its data.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelinesAndTeamsTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly CancellationToken _ct = CancellationToken.None;

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The name serves as key, user name and display name; the status is 0 and there are no
    /// credentials.
    /// </summary>
    private Task<ServerUser> SaveUserAsync(string name)
        => _server.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name, null, null, null, null, null, 0, null), _ct);

    /// <summary>
    /// The operations are the ones the signed-in user holds; disposing the result ends the sign-in.
    /// </summary>
    private IDisposable SignIn(ServerUser user, params Operation[] operations)
        => _server.Get<IUserContextScopeFactory>().Create(new UserContext(user, new AuthorizationToken(operations), SettingsScopes.User(user.UserId)));

    [Fact]
    public async Task MergeMovesTheTagsIntoTheServerTagTimelineAndDeletesTheSource()
    {
        var user = await SaveUserAsync("ann");
        var timelines = _server.Get<TimelineService>();
        var tag = new TagActivity("work, project", new DateTime(2026, 1, 2, 8, 0, 0), new DateTime(2026, 1, 2, 9, 0, 0));
        // The server timeline has no device name, so it is the owner's server tag timeline; its
        // tag differs from the device's, so the merge result shows both tags.
        await timelines.SaveAsync(new Timeline { TimelineKey = "server", OwnerId = user.UserId, Tags = [tag with { TagCombination = "other" }] }, _ct);
        await timelines.SaveAsync(new Timeline { TimelineKey = "device", OwnerId = user.UserId, DeviceDisplayName = "Laptop", Tags = [tag] }, _ct);
        var service = _server.Get<MyTimelinesControllerService>();

        using (SignIn(user))
        {
            // Without EditTimelines the merge is refused.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("device", _ct));
        }
        using (SignIn(user, Operation.EditTimelines))
        {
            await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("unknown", _ct));
            // The server tag timeline itself is not accepted as a merge source.
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("server", _ct));

            await service.MergeTimelineIntoServerTagTimelineAsync("device", _ct);
        }

        Assert.Null(await timelines.GetTimelineAsync("device", _ct));
        // Order() sorts the names, so the check does not depend on how the merge arranges the
        // tags.
        Assert.Equal(["other", "work, project"], (await timelines.GetTimelineAsync("server", _ct))!.Tags.Select(a => a.TagCombination).Order());
    }

    [Fact]
    public async Task MergeNeedsAServerTagTimelineOfTheOwner()
    {
        var user = await SaveUserAsync("ann");
        // Only a device timeline exists, so there is no server tag timeline to merge into.
        await _server.Get<TimelineService>().SaveAsync(new Timeline { TimelineKey = "device", OwnerId = user.UserId, DeviceDisplayName = "Laptop" }, _ct);
        using (SignIn(user, Operation.EditTimelines))
        {
            await Assert.ThrowsAsync<OperationValidationException>(() => _server.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("device", _ct));
        }
    }

    [Fact]
    public async Task SavedTeamsSetAndClearThePrimaryTeam()
    {
        var user = await SaveUserAsync("ann");
        var teams = _server.Get<TeamDatabase>();

        await teams.SaveAsync(new Team(5, "Team", [new TeamMember(user.UserId)]), _ct);
        // A plain membership makes team 5 the primary team.
        Assert.Equal(5, await WaitForPrimaryTeamAsync(user.UserId, 5));

        // The member now has an EnvironmentId, which clears the primary team.
        await teams.SaveAsync(new Team(5, "Team", [new TeamMember(user.UserId, EnvironmentId: "laptop")]), _ct);
        Assert.Null(await WaitForPrimaryTeamAsync(user.UserId, null));
    }

    private async Task<int?> WaitForPrimaryTeamAsync(int userId, int? expected)
    {
        // Polls up to 50 times at 100 ms, about five seconds, since the user record may change
        // after SaveAsync returns; the last value read is returned, so a failing assert shows it.
        int? primaryTeamId = null;
        for (var i = 0; i < 50; i++)
        {
            primaryTeamId = (await _server.Get<IUserDatabase>().GetUsersAsync(_ct, userId)).Single().PrimaryTeamId;
            if (primaryTeamId == expected)
            {
                break;
            }
            await Task.Delay(100);
        }
        return primaryTeamId;
    }

    [Fact]
    public async Task TimelineErrorNamesWhatIsKnownOfTheTimeline()
    {
        var user = await SaveUserAsync("ann");
        await _server.Get<TimelineService>().SaveAsync(new Timeline { TimelineKey = "device", OwnerId = user.UserId, DeviceDisplayName = "Laptop", Schema = ChangeLogSchemas.Application }, _ct);
        var errorHelper = _server.Get<ErrorHelper>();
        var error = new InvalidOperationException("broken");

        // A known timeline's message names the key, the owner's user name, the device name and the
        // schema name; an unknown key gives only the key, followed by the exception text.
        Assert.StartsWith("Error on timeline device, ann, Laptop, Applications. ", await errorHelper.CreateTimelineErrorMessageAsync(error, "device", _ct));
        Assert.StartsWith("Error on timeline unknown. System.InvalidOperationException: broken", await errorHelper.CreateTimelineErrorMessageAsync(error, "unknown", _ct));
    }

    [Fact]
    public void ItemsAreGroupedByTheirUsersPrimaryTeam()
    {
        var team = new Team(1, "Team", []);
        // User 2's team 9 is missing from the dictionary and user 3 has no primary team, so only
        // user 1 is grouped.
        var users = new[] { new ServerUser { UserId = 1, PrimaryTeamId = 1 }, new ServerUser { UserId = 2, PrimaryTeamId = 9 }, new ServerUser { UserId = 3 } };

        var groups = users.GroupByPrimaryTeam(a => a, new Dictionary<int, Team> { [1] = team }).ToArray();

        Assert.Equal(team, groups.Single().Key);
        Assert.Equal([1], groups.Single().Select(a => a.UserId));
    }
}
