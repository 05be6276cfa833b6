using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Web;

namespace Server.Shell;

/// <summary>
/// The ASP.NET Core pipeline of the server.
/// </summary>
public class Startup(IContainer container, Assembly[] additionalControllerAssemblies)
{
    public void ConfigureServices(IServiceCollection services)
    {
        var mvc = services.AddControllers().AddNewtonsoftJson();
        foreach (var assembly in additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }

        services.AddAutofacKeyRepository(container);
        services.AddApplicationInsightsTelemetry();
        services.AddOptions<AppInsightsSamplingSettings>().BindConfiguration("AppInsightsSampling");
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Directory.Exists(FileServer.Root))
        {
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.Root) });
        }

        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
