namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }

    bool IsMultitenantServer => Enabled;
}

/// <summary>
/// Multitenancy as the "multitenancy/enabled" setting has it.
/// </summary>
public class MultitenancySettings(GlobalAppSettings appSettings) : IMultitenancySettings
{
    public bool Enabled => appSettings.GetSnapshot().MultitenancyEnabled();
}
