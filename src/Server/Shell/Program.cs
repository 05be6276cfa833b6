using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;

namespace Server.Shell;

/// <summary>
/// Starts the server: Server [data folder] [listening URL]. Runs until Ctrl+C or SIGTERM; on Windows,
/// outside an interactive session, it runs as the Windows service.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var startupArguments = ServerStartupArguments.Parse(args);
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            // A service's relative data folder is taken from the program's folder, before the settings take its full path.
            WindowsServiceHelper.Initialize(null);
        }

        var appSettings = new GlobalAppSettings(startupArguments.DataDir);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        var appTime = Stopwatch.StartNew();
        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed, new ServerRuntimeContext());

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            controller.Initialize<Startup>(startupArguments, [], start: false);
            ServiceBase.Run(new WebHostService(controller));
        }
        else
        {
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopped.Set();
            });

            Console.WriteLine("Listening on " + controller.Initialize<Startup>(startupArguments, [], start: true));
            stopped.Wait();
            controller.Stop("Ctrl+C or SIGTERM");
        }

        controller.Shutdown();
    }
}
