using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

public class AppInsightsTests
{
    [Theory]
    [InlineData("50", true)]
    [InlineData("150", false)]
    [InlineData(null, false)]
    public void StartedServer_LogsSamplingSettings_OnlyForAPercentageInRange(string? percentage, bool logged)
    {
        using var server = new TestServer();
        Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", percentage);
        Environment.SetEnvironmentVariable("AppInsightsSampling__ExcludedTypes__0", "Request");
        try
        {
            server.Start();
        }
        finally
        {
            Environment.SetEnvironmentVariable("AppInsightsSampling__Percentage", null);
            Environment.SetEnvironmentVariable("AppInsightsSampling__ExcludedTypes__0", null);
        }

        var log = string.Concat(Directory.GetFiles(Path.Combine(server.DataDir, "Logs")).Select(File.ReadAllText));
        Assert.Equal(logged, log.Contains("Sampling enabled: {\"Percentage\":50.0,\"ExcludedTypes\":[\"Request\"]"));
        Assert.Equal(logged, log.Contains("Sampling enabled:"));
    }

    [Theory]
    [InlineData(SeverityLevel.Warning, null, 100)]
    [InlineData(SeverityLevel.Critical, null, 100)]
    [InlineData(SeverityLevel.Information, null, 50)]
    [InlineData(SeverityLevel.Information, "microsoft.AspNetCore.Hosting", 100)]
    [InlineData(SeverityLevel.Information, "System.Net", 50)]
    public void Processor_MarksSevereOrListedCategoryTraces_AndPassesEveryItemOn(SeverityLevel level, string? category, double percentage)
    {
        var passed = new List<ITelemetry>();
        var processor = new ExtendedSamplingTelemetryProcessor(new Sink(passed), ["Microsoft"], SeverityLevel.Warning);
        var trace = new TraceTelemetry("message", level);
        ((ISupportSampling)trace).SamplingPercentage = 50;
        if (category != null)
        {
            trace.Properties["CategoryName"] = category;
        }

        processor.Process(trace);

        Assert.Equal(percentage, ((ISupportSampling)trace).SamplingPercentage);
        Assert.Same(trace, Assert.Single(passed));
    }

    private class Sink(List<ITelemetry> items) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => items.Add(item);
    }
}
