using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Each fact is stored once; Id, FullName, DisplayName and TeamId read UserId, Name
/// and PrimaryTeamId. Secrets (Token, CookieSecret, LockSecret, PasswordResetSecret) are kept
/// encrypted and Password as a hash. A user with a LockSecret is locked until it is unlocked.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    /// <summary>
    /// Null for an unsaved user, whose UserId is 0.
    /// </summary>
    public int? Id => UserId == 0 ? null : UserId;
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// Setting FullName sets Name, so either can be given when a user is built.
    /// </summary>
    public string FullName { get => Name; init => Name = value; }
    public string DisplayName => Name;
    public string Email { get; init; }
    public string Domain { get; init; }
    public string AccountName { get; init; }
    public string Sid { get; init; }
    public DateTime? UpdatedFromAd { get; init; }
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public bool Archived { get; init; }
    public bool? RestrictedWebRole { get; init; }
    public int? PrimaryTeamId { get; init; }
    public int? TeamId => PrimaryTeamId;
    /// <summary>
    /// Compared case-sensitively with "Windows".
    /// </summary>
    public bool IsWindowsAccount => UserType == "Windows";

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string email = null,
        string password = null, string token = null, string cookieSecret = null, string lockSecret = null) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, Name = name, Email = email, Password = password, Token = token,
            CookieSecret = cookieSecret, LockSecret = lockSecret
        };

    public string GetUserType() => UserType;

    public ServerUser Update(string username, string name, string userKey, string email) =>
        this with { Username = username, Name = name, UserKey = userKey, Email = email };

    public ServerUser Archive() => this with { Archived = true };

    /// <summary>
    /// Same as Archive: a deactivated user is an archived one.
    /// </summary>
    public ServerUser Deactivate() => Archive();

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Unlocking also sets new credentials and clears the mail error, but keeps any pending
    /// password reset.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null, MailError = null };

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Unlike ResetPasswordHard, this also clears the reset secret and its date.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public TeamUser GetRequiredTeamUser() =>
        new(PrimaryTeamId ?? throw new InvalidOperationException($"User {UserId} has no primary team."), UserId);

    /// <summary>
    /// Username, type, key, credentials, team and flags play no part; a null other counts as
    /// different.
    /// </summary>
    public bool EqualDetailTo(ServerUser other) =>
        other != null && (Name, Email, Domain, AccountName, Sid) == (other.Name, other.Email, other.Domain, other.AccountName, other.Sid);
}
