namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Published by <see cref="TeamDatabase.SaveAsync"/> with the team as stored.
/// </summary>
public record TeamSaved(Team Team);
