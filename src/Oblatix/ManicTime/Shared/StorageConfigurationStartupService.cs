using System.Reflection;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Opens the database of the configured provider and applies the schema that ships with the server.
/// </summary>
public class StorageConfigurationStartupService(Database database) : IStartupService
{
    public static string DefaultProviderName { get; set; }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Only SQLite is accepted; a null or any other provider name stops the start.
        if (DefaultProviderName != "SQLite")
        {
            throw new NotSupportedException("Storage provider not supported: " + DefaultProviderName);
        }

        // Schema.sql is embedded in this assembly and runs on every start, so its statements must
        // cope with tables that already exist.
        using var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Schema.sql")!);
        await database.ExecuteAsync(await reader.ReadToEndAsync(cancellationToken), cancellationToken: cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
