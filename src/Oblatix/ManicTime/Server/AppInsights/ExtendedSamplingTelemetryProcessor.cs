/*
 * Telemetry processor that runs before the sampler and exempts chosen items from sampling by
 * setting their SamplingPercentage to 100. An item is exempt when it is a trace at or above the
 * configured severity, or when its CategoryName property starts with a configured prefix, ignoring
 * case. Items that don't support sampling pass through unchanged, and every item is forwarded to
 * the next processor.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[]? _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories,
            SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling supportSampling)
            {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    // 100 percent marks the item as kept in full before the sampler further down
                    // the chain sees it.
                    supportSampling.SamplingPercentage = 100;
                }
            }

            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry trace)
            {
                var currentTelemetrySeverityLevel = trace.SeverityLevel;
                var excludedMinSeverityLevel = _excludedMinSeverityLevel;
                // Levels order as Verbose < Information < Warning < Error < Critical, so with
                // Warning set an Error trace is exempt and an Information trace is not; a trace
                // with no level compares false.
                return currentTelemetrySeverityLevel >= excludedMinSeverityLevel;
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            if (_excludedCategories?.Any() == true && telemetry is ISupportProperties item &&
                item.Properties.TryGetValue("CategoryName", out var categoryName) && !string.IsNullOrWhiteSpace(categoryName))
            {
                // Prefix match: the entry "Microsoft.AspNetCore" exempts the category
                // "microsoft.aspnetcore.Hosting".
                return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }
    }
}
