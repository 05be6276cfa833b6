/*
 * Drives the server's lifetime around fields shared between calls. Initialize loads crypto
 * material, creates the data and log directories, builds the service container, starts the startup
 * services, then sets up the web host and optionally starts it. Start needs Initialize first,
 * since only Initialize assigns the web host. Stop tears things down roughly in reverse, logging
 * each failed step so the rest still run, and prints the stopped message even when a step throws.
 */
using System;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Server.Web;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        private readonly ServerRuntimeContext _runtimeContext;

        /// <summary>
        /// Stays null until Initialize has built the container; a non-null value is what rejects a
        /// second Initialize.
        /// </summary>
        private IServiceProvider _serviceProvider;
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;
        /// <summary>
        /// Creates new instance of the class
        /// </summary>
        public WebHostController(

               GlobalAppSettings appSettings,
               FileLoggerWriter fileLoggerWriter,
               Func<TimeSpan> getAppTime,
               ServerRuntimeContext runtimeContext

             )
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
            _runtimeContext = runtimeContext;
        }


        /// <summary>
        /// Each teardown step runs through ExecuteAndLogError, so an exception is logged and the
        /// next step still runs.
        /// </summary>
        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    ExecuteAndLogError(() =>
                    {
                        // If Initialize never reached the web host, only the stopping message is
                        // logged and the host's Stop is skipped.
                        if (_webHost == null)
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                            return;
                        }

                        _webHost.Stop(reason);
                    });

                    ExecuteAndLogError(() =>
                    {
                        // Disposal happens only when the host implements IDisposable, and only
                        // then is the field cleared.
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The services get one minute to stop, and the wait is cut off after three
                        // minutes by throwing OperationCanceledException, which is logged. With no
                        // controller, the whole step does nothing.
                        using var cts = new System.Threading.CancellationTokenSource();
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }
                // Runs after the profiling task above is disposed, so that task closes before the
                // profiler stops.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped." );
            }
        }

        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        /// <summary>
        /// Initializes <see cref="WebHostController"/>.
        /// </summary>
        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
        {
            // The guard only trips once the container exists; if an earlier step threw, a later
            // call runs the sequence again.
            if (_serviceProvider != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);
            // Sets the TripleDES key and IV, so later TripleDesCrypto calls pass their
            // initialization check.
            CryptoKeyLoader.LoadKey();
            CryptoKeyLoader.LoadIv();
            var settingsSnapshot = _appSettings.GetSnapshot();

            EnsureDirectoryExists(settingsSnapshot.DataDir());
            EnsureDirectoryExists(settingsSnapshot.LogsDir());

            try
            {
                Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments, _runtimeContext).Configure();

                _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
                // Blocks until startup completes; a failed task surfaces from Wait as an
                // AggregateException, before the web host is resolved.
                _startupServiceController.StartAllServicesAsync(System.Threading.CancellationToken.None).Wait();

                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                // Start is called only when start is true. The URL is returned only if Start
                // reports success; otherwise the result is null.
                return start && _webHost.Start()
                    ? _webHost.Url
                    : null;
            }
            finally
            {
                // Runs whether startup succeeded or threw, so these environment details always
                // reach the log.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                var minActivityDate = settingsSnapshot.MinActivityDate();
                if (minActivityDate != null)
                {
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Before Initialize, _webHost is null and this call throws NullReferenceException. The
        /// token is not passed on.
        /// </summary>
        public bool Start(System.Threading.CancellationToken cancellationToken) => _webHost.Start();

        /// <summary>
        /// Only records an application stop entry in the log; it does not stop the host or the
        /// services.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Prints a message and creates the directory only when it is missing.
        /// </summary>
        static void EnsureDirectoryExists(string directoryPath)
        {
            if (!System.IO.Directory.Exists(directoryPath))
            {
                Console.WriteLine("Creating directory: {0}", directoryPath);
                System.IO.Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
