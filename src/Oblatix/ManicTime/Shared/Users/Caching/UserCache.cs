namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>
/// Finds users for each request's sign-in; it reads the stored users, so changes show at once.
/// </summary>
public class UserCache(IUserDatabase userDatabase)
{
    /// <summary>
    /// The user holding the access token, given encrypted as it is stored; null when none does.
    /// </summary>
    public ServerUser GetByAccessToken(string encryptedToken) =>
        userDatabase.GetAllUsersAsync().GetAwaiter().GetResult().FirstOrDefault(u => u.Token == encryptedToken);
}
