namespace Oblatix.ManicTime.Shared.Runtime;

public static class HostEnvironment
{
    public static string Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService" : "Console";
}

/// <summary>
/// The run the server is part of; the container hands it to whoever asks.
/// </summary>
public class ServerRuntimeContext
{
}
