namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain (or the machine, outside a domain) this process runs in.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
