using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read: All includes archived users; the With… methods narrow it.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// IncludeArchived is false on a new query, so only All and queries built from it include
    /// archived users.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new() { IncludeArchived = true };

    public bool IncludeArchived { get; init; }
    public int[] UserIds { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
}

/// <summary>
/// A user name as the server roles give it, with the user type and key it is stored under.
/// </summary>
public record ServerUsername(string Name, string UserType, string UserKey, bool IsSuperAdministrator)
{
    /// <summary>
    /// A null username converts to a null string.
    /// </summary>
    public static implicit operator string(ServerUsername username) => username?.Name;

    public bool IsEmail() => Name.IsEmail();
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts a user without an id, else updates it; returns the user as stored.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    Task<List<ServerUser>> GetAllUsersAsync(bool includeLocked, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser> GetByNameAsync(string name, CancellationToken cancellationToken = default);

    Task<ServerUser> GetByUsernameCaseInsensitiveAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the user of the username's type and key under that username with this email and the
    /// email's domain; where another user holds the username, under the first free username-number
    /// from 2 up. Returns the username stored.
    /// </summary>
    Task<string> InsertOrUpdateSetDomainEmailAsync(string email, ServerUsername username, Guid? activeDirectoryObjectGuid = null,
        bool? restrictedWebRole = null, CancellationToken cancellationToken = default);

    Task UpdateUserDetailsAsync(int? userId, string fullName, string email, string domain, string accountName, DateTime? updatedFromAd, string sid,
        CancellationToken cancellationToken = default);

    Task UpdateUserNameAsync(int? userId, string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the action in one transaction: the user database calls it makes commit together.
    /// </summary>
    Task WithTransactionAsync(IsolationLevel isolationLevel, Func<Task> action);

    /// <summary>
    /// Deletes the user and its team and server role memberships.
    /// </summary>
    Task DeleteOrUnsetDeletedUserReferencesAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the team and server role memberships of users that are no longer stored.
    /// </summary>
    Task RemoveAllDeletedUsersReferencesAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The users in the Users table of the server's database.
/// </summary>
public class UserDatabase(Database database) : IUserDatabase
{
    /// <summary>
    /// UserId is left out: updates match on it in WHERE, and inserts get it from the database. The
    /// INSERT uses the same order for its columns and its values.
    /// </summary>
    private const string Columns = "UserType, UserKey, Username, Name, Email, Domain, AccountName, Sid, UpdatedFromAd, Password, Token, CookieSecret, " +
                                   "LockSecret, PasswordResetSecret, PasswordResetDate, MailError, Archived, RestrictedWebRole, PrimaryTeamId";

    /// <summary>
    /// Set by WithTransactionAsync. AsyncLocal limits it to that async flow, so calls awaited
    /// inside the action join the transaction while other callers open their own connections.
    /// </summary>
    private static readonly AsyncLocal<SqliteTransaction> Transaction = new();

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        // The 1 = 1 lets every filter be appended with AND.
        var sql = "SELECT * FROM Users WHERE 1 = 1";
        sql += query.IncludeArchived ? "" : " AND Archived = 0";
        sql += query.UserIds == null ? "" : " AND UserId IN @UserIds";
        // Type and key filter as a pair; UserKey is used only when UserType is set.
        sql += query.UserType == null ? "" : " AND UserType = @UserType AND UserKey = @UserKey";
        return QueryAsync(sql + " ORDER BY UserId", query, cancellationToken);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        // Insert example: "UserType, UserKey" becomes "@UserType, @UserKey". RETURNING * gives
        // back the row as stored, with its new UserId.
        var sql = user.UserId == 0
            ? $"INSERT INTO Users ({Columns}) VALUES (@{Columns.Replace(", ", ", @")}) RETURNING *"
            : $"UPDATE Users SET {string.Join(", ", Columns.Split(", ").Select(x => x + " = @" + x))} WHERE UserId = @UserId RETURNING *";
        // Single throws when an update matches no row.
        return (await QueryAsync(sql, user, cancellationToken).ConfigureAwait(false)).Single();
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM Users WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public async Task<List<ServerUser>> GetAllUsersAsync(bool includeLocked, CancellationToken cancellationToken = default) =>
        (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(x => includeLocked || x.LockSecret == null).ToList();

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser> GetByNameAsync(string name, CancellationToken cancellationToken = default) =>
        (await QueryAsync("SELECT * FROM Users WHERE Username = @name ORDER BY UserId LIMIT 1", new { name }, cancellationToken).ConfigureAwait(false))
        .SingleOrDefault();

    public async Task<ServerUser> GetByUsernameCaseInsensitiveAsync(string username, CancellationToken cancellationToken = default) =>
        (await QueryAsync("SELECT * FROM Users WHERE Username = @username COLLATE NOCASE ORDER BY UserId LIMIT 1", new { username }, cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

    public async Task<string> InsertOrUpdateSetDomainEmailAsync(string email, ServerUsername username, Guid? activeDirectoryObjectGuid = null,
        bool? restrictedWebRole = null, CancellationToken cancellationToken = default)
    {
        // A directory object GUID, when given, is used as the key in place of the username's key.
        var userKey = activeDirectoryObjectGuid?.ToString() ?? username.UserKey;
        var name = username.Name;
        // E.g. with "name" and "name-2" held by other users, "name-3" is stored. The user's own
        // row, matched by type and key, does not count as taken.
        for (var number = 2;
             (await QueryAsync("SELECT * FROM Users WHERE Username = @name AND NOT (UserType = @UserType AND UserKey = @userKey)",
                 new { name, username.UserType, userKey }, cancellationToken).ConfigureAwait(false)).Length > 0;
             number++)
        {
            name = username.Name + "-" + number;
        }

        // ON CONFLICT needs a unique index on (UserType, UserKey). A new user gets the username as
        // Name. An existing user gets a new username, email and domain but keeps Name, and a null
        // RestrictedWebRole keeps the stored value.
        await ExecuteAsync("""
            INSERT INTO Users (UserType, UserKey, Username, Name, Email, Domain, RestrictedWebRole)
            VALUES (@UserType, @UserKey, @Username, @Username, @Email, @Domain, @RestrictedWebRole)
            ON CONFLICT (UserType, UserKey) DO UPDATE SET Username = excluded.Username, Email = excluded.Email, Domain = excluded.Domain,
                RestrictedWebRole = coalesce(excluded.RestrictedWebRole, RestrictedWebRole)
            """,
            new
            {
                username.UserType, UserKey = userKey, Username = name, Email = email, Domain = FullEmail.DomainOf(email), RestrictedWebRole = restrictedWebRole
            }, cancellationToken).ConfigureAwait(false);
        return name;
    }

    public Task UpdateUserDetailsAsync(int? userId, string fullName, string email, string domain, string accountName, DateTime? updatedFromAd, string sid,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync("""
            UPDATE Users SET Name = @fullName, Email = @email, Domain = @domain, AccountName = @accountName, UpdatedFromAd = @updatedFromAd, Sid = @sid
            WHERE UserId = @userId
            """, new { userId, fullName, email, domain, accountName, updatedFromAd, sid }, cancellationToken);

    public Task UpdateUserNameAsync(int? userId, string username, CancellationToken cancellationToken = default) =>
        ExecuteAsync("UPDATE Users SET Username = @username WHERE UserId = @userId", new { userId, username }, cancellationToken);

    public async Task WithTransactionAsync(IsolationLevel isolationLevel, Func<Task> action)
    {
        await using var connection = database.Open();
        await using var transaction = connection.BeginTransaction(isolationLevel);
        // Set inside this async method, so the value reverts for the caller once this returns.
        Transaction.Value = transaction;
        // If the action throws, the commit is skipped and disposing the transaction rolls it back.
        await action().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }

    public Task DeleteOrUnsetDeletedUserReferencesAsync(int userId, CancellationToken cancellationToken = default) =>
        ExecuteAsync("""
            DELETE FROM TeamMembers WHERE UserId = @userId;
            DELETE FROM ServerRoleUsers WHERE UserId = @userId;
            DELETE FROM Users WHERE UserId = @userId;
            """, new { userId }, cancellationToken);

    public Task RemoveAllDeletedUsersReferencesAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync("""
            DELETE FROM TeamMembers WHERE UserId NOT IN (SELECT UserId FROM Users);
            DELETE FROM ServerRoleUsers WHERE UserId NOT IN (SELECT UserId FROM Users);
            """, null, cancellationToken);

    private async Task<T> UseAsync<T>(Func<SqliteConnection, SqliteTransaction, Task<T>> use)
    {
        // Inside WithTransactionAsync the shared connection is reused and not disposed here;
        // otherwise each call opens and closes its own connection.
        if (Transaction.Value is { } transaction)
        {
            return await use(transaction.Connection, transaction).ConfigureAwait(false);
        }

        await using var connection = database.Open();
        return await use(connection, null).ConfigureAwait(false);
    }

    private Task<ServerUser[]> QueryAsync(string sql, object parameters, CancellationToken cancellationToken) =>
        UseAsync(async (connection, transaction) =>
            (await connection.QueryAsync<ServerUser>(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken))
                .ConfigureAwait(false)).ToArray());

    private Task ExecuteAsync(string sql, object parameters, CancellationToken cancellationToken) =>
        UseAsync((connection, transaction) => connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken)));
}
