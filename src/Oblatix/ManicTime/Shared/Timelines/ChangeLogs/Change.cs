namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change of a timeline entity; EntityId is the id the entity has in the timeline.
/// </summary>
public record Change(int EntityId);
