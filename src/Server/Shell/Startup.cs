using System.Reflection;
using Autofac;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.ExceptionHandling;

namespace Server.Shell;

/// <summary>
/// The ASP.NET Core pipeline of the server.
/// </summary>
public class Startup(IContainer container, Assembly[] additionalControllerAssemblies)
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Controllers in the extra assemblies are added as application parts, so their routes are
        // mapped.
        var mvc = services.AddControllers().AddNewtonsoftJson();
        foreach (var assembly in additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }

        services.AddAutofacKeyRepository(container);
        // Adaptive sampling is off. Sampling comes from the AppInsightsSampling section bound
        // below.
        services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions { EnableAdaptiveSampling = false });
        services.AddOptions<AppInsightsSamplingSettings>().BindConfiguration("AppInsightsSampling");

        services.AddHttpContextAccessor();
        services.Configure<RopcgOptions>(options => options.TokenPath = "/oauth/token");
        services.AddAuthentication(ServerAuthenticationSchemes.OAuth)
            .AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(ServerAuthenticationSchemes.OAuth, null);
    }

    public void Configure(IApplicationBuilder app)
    {
        // The folder is checked once at startup. A folder created later is not served until
        // restart.
        if (Directory.Exists(FileServer.Root))
        {
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.Root) });
        }

        app.ConfigureAppInsights();
        app.UseRouting();
        // RopcgMiddleware runs after routing and before authentication. The response middleware
        // sits between authentication and authorization. Moving either changes what they see.
        app.UseMiddleware<RopcgMiddleware>();
        app.UseAuthentication();
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseAuthorization();
        // Turns OperationNotAuthorizedException from later middleware and endpoints into a 403
        // only while the response has not started. Otherwise the exception propagates.
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (OperationNotAuthorizedException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        });
        app.UseUiRequestsAuthentication();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapUiRequests();
            endpoints.MapControllers();
        });
    }
}
