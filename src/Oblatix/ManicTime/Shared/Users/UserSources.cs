namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user signs in from. A stored user is found by its UserType and UserKey.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    /// <summary>
    /// The stored user's id, for sources that know it.
    /// </summary>
    int? UserId => null;
}

public record UserDetails(string Name, string Email);

public record struct FullEmail(string Email, string Domain)
{
    /// <summary>
    /// The part after the email's last '@'; null without one.
    /// </summary>
    public static string DomainOf(string email) => email?.LastIndexOf('@') is >= 0 and var at ? email[(at + 1)..] : null;
}

/// <summary>
/// A user with a username and password kept by this server; its key is the lower-cased username.
/// Password, Token, CookieSecret, LockSecret and PasswordResetSecret are given in plain text.
/// </summary>
public record ManicTimeUser(string Username, string DisplayName = null, string Password = null, string Token = null,
    string CookieSecret = null, string LockSecret = null, string PasswordResetSecret = null) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username?.ToLowerInvariant();
    public string FullName => DisplayName;
    public string Email => Username.IsEmail() ? Username : null;
    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// A username that looks like an email address must be a valid one.
    /// </summary>
    public bool ValidateEmail() => !Username.Contains('@') || Username.IsEmail();
}

/// <summary>
/// A user of a cloud directory, keyed by its directory object id.
/// </summary>
public record AzureAdUserSource(Guid ActiveDirectoryObjectGuid, string Email, string Domain, string FullName) : IUserSource
{
    public string UserType => "AzureAd";
    public string UserKey => ActiveDirectoryObjectGuid.ToString();
    public string Username => Email;
}

/// <summary>
/// A user known by its email address alone.
/// </summary>
public record LocalUserSource(string Email) : IUserSource
{
    public string UserType => "Local";
    public string UserKey => Email?.ToLowerInvariant();
    public string Username => Email;
}

/// <summary>
/// A user signed in through the adaptive API, known by its email address.
/// </summary>
public record ManicTimeAdaptiveApiUserSource(string Email, bool? RestrictedWebRole = null) : IUserSource
{
    public string UserType => "AdaptiveApi";
    public string UserKey => Email?.ToLowerInvariant();
    public string Username => Email;
}

/// <summary>
/// A user already stored on this server, known by its id.
/// </summary>
public record ServerUserSource(int? UserId) : IUserSource
{
    public string UserType => "Server";
    public string UserKey => UserId?.ToString();
    public string Username => null;
}

public static class UserSourceExtensions
{
    /// <summary>
    /// The source's email (its username where it has no email) and the domain after its '@'.
    /// </summary>
    public static FullEmail ReadFullEmail(this IUserSource userSource)
    {
        var email = userSource switch
        {
            AzureAdUserSource azureAd => azureAd.Email,
            LocalUserSource local => local.Email,
            ManicTimeAdaptiveApiUserSource adaptiveApi => adaptiveApi.Email,
            _ => userSource.Username
        };
        return new FullEmail(email, userSource is AzureAdUserSource { Domain: { } domain } ? domain : FullEmail.DomainOf(email));
    }
}
