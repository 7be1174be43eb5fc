using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team, with the operations it holds on the team's other members; a membership
/// with an environment id covers one of the member's devices only.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId = null, Operation[]? Operations = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// The teams; every save is published on Saved.
/// </summary>
public class TeamDatabase : DocumentCollection<Team>
{
    private readonly Subject<TeamSaved> _saved = new();

    public TeamDatabase(DocumentDatabase database) : base(database, "teams")
    {
    }

    public IObservable<TeamSaved> Saved => _saved;

    protected override string GetId(Team document) => document.Id.ToString();

    public override async Task<Team> SaveAsync(Team document, CancellationToken cancellationToken)
    {
        var team = await base.SaveAsync(document, cancellationToken).ConfigureAwait(false);
        _saved.OnNext(new TeamSaved(team));
        return team;
    }
}
