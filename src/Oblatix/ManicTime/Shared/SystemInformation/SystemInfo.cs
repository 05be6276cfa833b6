using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    /// <summary>
    /// Read once, from the assembly that holds SystemInfo.
    /// </summary>
    public string ApplicationVersionString { get; } = typeof(SystemInfo).Assembly.GetName().Version?.ToString();
}
