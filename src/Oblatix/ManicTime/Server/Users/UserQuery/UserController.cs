using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.UserQuery;

/// <summary>
/// Answers user counts from the users table.
/// </summary>
internal class UserController(IUserDatabase userDatabase)
{
    /// <summary>
    /// The number of users that hold a licence seat (those not archived) as text, of one primary
    /// team when one is given. Seats are held until a user is archived, so the count is the same
    /// for every date.
    /// </summary>
    public async Task<string> GetActiveUsersCountFor(DateTime date, int? primaryTeamId)
    {
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }).ConfigureAwait(false);
        return users.Count(x => primaryTeamId == null || x.PrimaryTeamId == primaryTeamId).ToString();
    }
}
