namespace Oblatix.ManicTime.Server.WorkTimeSettings;

/// <summary>
/// A user's own work time setting.
/// </summary>
public record WorkTimeCustomWorkTime(int UserId);
