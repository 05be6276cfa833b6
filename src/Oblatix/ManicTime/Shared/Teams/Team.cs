using System.Reactive.Subjects;
using Dapper;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Teams;

public record Team
{
    public int TeamId { get; init; }
    public string Name { get; init; }
    public TeamMember[] Members { get; init; } = [];

    /// <summary>
    /// Returns a copy and leaves this team unchanged; removes the user's memberships in every
    /// environment.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(x => x.UserId != userId).ToArray() };
}

/// <summary>
/// A user in a team; with an EnvironmentId the membership holds only in that environment.
/// </summary>
public record TeamMember
{
    public int UserId { get; init; }
    public int? EnvironmentId { get; init; }
}

/// <summary>
/// A team a user belongs to.
/// </summary>
public record TeamUser(int TeamId, int UserId);

/// <summary>
/// Teams and their members in the Teams and TeamMembers tables.
/// </summary>
public class TeamDatabase(Database database)
{
    private readonly Subject<TeamSaved> _saved = new();

    public IObservable<TeamSaved> Saved => _saved;

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var teams = await database.QueryAsync<Team>("SELECT TeamId, Name FROM Teams ORDER BY TeamId", cancellationToken: cancellationToken).ConfigureAwait(false);
        // Read as long because SQLite returns integers as 64-bit, then narrowed to int.
        var members = (await database.QueryAsync<(long TeamId, long UserId, long? EnvironmentId)>(
                "SELECT TeamId, UserId, EnvironmentId FROM TeamMembers", cancellationToken: cancellationToken).ConfigureAwait(false))
            .ToLookup(x => (int)x.TeamId, x => new TeamMember { UserId = (int)x.UserId, EnvironmentId = (int?)x.EnvironmentId });
        // A team with no members gets an empty array, since a missing lookup key yields an empty
        // sequence.
        return teams.Select(x => x with { Members = members[x.TeamId].ToArray() }).ToArray();
    }

    /// <summary>
    /// Inserts a team without an id, else updates it; its members are replaced by the given ones.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
    {
        await using var connection = database.Open();
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // TeamId 0 marks a new team; its id comes from RETURNING.
        var teamId = team.TeamId == 0
            ? await connection.ExecuteScalarAsync<int>(new CommandDefinition("INSERT INTO Teams (Name) VALUES (@Name) RETURNING TeamId", team, transaction,
                cancellationToken: cancellationToken)).ConfigureAwait(false)
            : team.TeamId;
        // For a new team the UPDATE rewrites the name just inserted. Members are always deleted
        // and then reinserted, so the given list replaces the stored one.
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE Teams SET Name = @Name WHERE TeamId = @TeamId; DELETE FROM TeamMembers WHERE TeamId = @TeamId",
            new { team.Name, TeamId = teamId }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Dapper runs the insert once per member; an empty list inserts nothing.
        await connection.ExecuteAsync(new CommandDefinition("INSERT INTO TeamMembers (TeamId, UserId, EnvironmentId) VALUES (@TeamId, @UserId, @EnvironmentId)",
            team.Members.Select(x => new { TeamId = teamId, x.UserId, x.EnvironmentId }), transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        var savedTeam = team with { TeamId = teamId };
        // Published only after the commit, so subscribers see the team as stored; they are called
        // on this thread, before the method returns.
        _saved.OnNext(new TeamSaved(savedTeam));
        return savedTeam;
    }
}
