using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.StartupServices;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// A new data folder with the program's container built on it; Start() runs the server on a free
/// loopback port through WebHostController, as Program does.
/// </summary>
public sealed class TestServer : IDisposable
{
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
    public GlobalAppSettings AppSettings { get; }
    public ServerStartupArguments Arguments { get; }
    public WebHostController Controller { get; private set; }
    private IServiceProvider _services;

    public TestServer(string dataDir = null)
    {
        // Passing a folder lets two instances work on the same data, one after the other.
        DataDir = dataDir ?? DataDir;
        // Port 0 makes the OS pick a free loopback port. The listener is stopped again so the
        // server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Arguments = new ServerStartupArguments(DataDir, "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        listener.Stop();
        AppSettings = new GlobalAppSettings(DataDir);
    }

    public string Start()
    {
        Controller = new WebHostController(AppSettings, new FileLoggerWriter(AppSettings.GetSnapshot().LogsDir()), () => TimeSpan.Zero, new ServerRuntimeContext());
        return Controller.Initialize<Startup>(Arguments, [], start: true);
    }

    /// <summary>
    /// The program's container with its startup services run, without the web host.
    /// </summary>
    public IServiceProvider Services
    {
        get
        {
            // Built lazily and at most once per instance; Start does not use it.
            if (_services == null)
            {
                Directory.CreateDirectory(DataDir);
                // These static settings are set before Configure so that the container and its
                // startup services see them.
                CryptoKeyLoader.LoadKey();
                CryptoKeyLoader.LoadIv();
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                Oblatix.ManicTime.Shared.Screenshots.ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
                // Constructed only for what its constructor does; the instance is not kept.
                new FileLoggerWriter(AppSettings.GetSnapshot().LogsDir());
                _services = AutofacConfiguratorFactory.Create(AppSettings, Arguments, new ServerRuntimeContext()).Configure();
                _services.GetRequiredService<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).Wait();
            }

            return _services;
        }
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    public void Dispose()
    {
        // Either part may never have been created, so each is released only if present.
        Controller?.Stop("test end");
        (_services as IDisposable)?.Dispose();
    }
}
