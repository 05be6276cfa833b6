using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// The server's SQLite database, one file in the data folder.
/// </summary>
public class Database(GlobalAppSettings appSettings)
{
    /// <summary>
    /// Read from the current settings on each use.
    /// </summary>
    public string FilePath => Path.Combine(appSettings.GetSnapshot().DataDir(), "Server.db");

    public SqliteConnection Open()
    {
        // Every call opens its own connection, which the caller must dispose.
        var connection = new SqliteConnection("Data Source=" + FilePath);
        connection.Open();
        return connection;
    }

    public async Task<int> ExecuteAsync(string sql, object parameters = null, CancellationToken cancellationToken = default)
    {
        // The connection is closed when the call completes.
        await using var connection = Open();
        return await connection.ExecuteAsync(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<T[]> QueryAsync<T>(string sql, object parameters = null, CancellationToken cancellationToken = default)
    {
        await using var connection = Open();
        // Materialized before the connection closes.
        return (await connection.QueryAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false)).ToArray();
    }
}

/// <summary>
/// Runs a query given as text with named parameters.
/// </summary>
public class DatabaseExecutor(Database database)
{
    public Task<int> Query(Func<QueryBuilder, QueryBuilder> build, CancellationToken cancellationToken)
    {
        // The last Text call on the builder sets the SQL.
        var query = build(new QueryBuilder());
        return database.ExecuteAsync(query.Sql, query.Parameters, cancellationToken);
    }
}

public class QueryBuilder
{
    public string Sql { get; private set; }

    public DynamicParameters Parameters { get; } = new();

    public QueryBuilder Text(string sql)
    {
        Sql = sql;
        return this;
    }

    public QueryBuilder Parameter(string name, object value)
    {
        // Adding the same name again replaces the earlier value.
        Parameters.Add(name, value);
        return this;
    }
}
