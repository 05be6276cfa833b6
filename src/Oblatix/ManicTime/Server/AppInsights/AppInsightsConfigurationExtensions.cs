/*
 * Sets up Application Insights sampling at startup from AppInsightsSamplingSettings read through
 * IOptions. When a valid Percentage is set, it adds ExtendedSamplingTelemetryProcessor if category
 * or severity exclusions exist. It then adds the sampler and builds the chain of the default
 * telemetry sink. Processors run in the order they are added, so the extended processor can mark
 * items before the sampler sees them.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared;
using Newtonsoft.Json;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.Server.AppInsights
{
    [PublicAPI]
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;

            // A null Percentage fails this pattern, as do values such as 150 or -1, so sampling
            // stays off and nothing is logged.
            if (settings.Percentage is >= 0 and <= 100)
            {
                var telemetryProcessorBuilder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink
                    .TelemetryProcessorChainBuilder;

                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
                {
                    telemetryProcessorBuilder.Use(telemetryProcessor => new ExtendedSamplingTelemetryProcessor(telemetryProcessor,
                        settings.ExcludedCategories, settings.ExcludedMinSeverityLevel)
                    );
                }

                // The sampler takes excluded telemetry types as one semicolon-separated string, e.g.
                // ["Request","Exception"] becomes "Request;Exception".
                var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);

                // Build must come after every Use call, since it assembles the chain from the
                // processors added so far.
                telemetryProcessorBuilder
                    .UseSampling(settings.Percentage!.Value, excludedTypes: excludedTypes)
                    .Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>()!
                    .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
                // Logs the full settings as JSON so the effective sampling setup can be checked.
                logger.LogInformation("Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
