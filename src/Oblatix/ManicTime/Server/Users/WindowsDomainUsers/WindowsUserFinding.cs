using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.WindowsDomainUsers;

public record struct WindowsUserDetails(string FullName, string Email, string Domain, string AccountName, string Sid);

/// <summary>
/// Result is null when the source's username was not found.
/// </summary>
public record WindowsUserFinding(IUserSource User, WindowsUserDetails? Result);
