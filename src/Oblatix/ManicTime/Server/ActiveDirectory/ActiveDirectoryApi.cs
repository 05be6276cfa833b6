using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// The Active Directory of a Windows server; nothing provides it elsewhere.
/// </summary>
public interface IActiveDirectoryApi;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi;
