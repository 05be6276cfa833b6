using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    string Url { get; }

    IServiceProvider Services { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start();

    void Stop(string reason);
}

/// <summary>
/// The ASP.NET Core host. Its services live in a child lifetime scope of the server's container, so
/// controllers and middleware get the container's singletons; the startup class is made with the
/// container and the additional controller assemblies.
/// </summary>
public class WebHost(IContainer container, ServerStartupArguments startupArguments) : IWebHost, IDisposable
{
    private IHost _host;

    public string Url => startupArguments.Url;

    public IServiceProvider Services => _host.Services;

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container))
            .ConfigureLogging(logging => logging.ClearProviders().AddProvider(fileLoggerWriter))
            .ConfigureWebHostDefaults(web => web
                .UseUrls(Url)
                .UseStartup(_ => (TStartup)Activator.CreateInstance(typeof(TStartup), container, additionalControllerAssemblies)))
            .Build();
    }

    public bool Start()
    {
        _host.Start();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        _host.StopAsync().Wait();
    }

    public void Dispose() => _host?.Dispose();
}
