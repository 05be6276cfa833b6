using System.Reflection;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Web;
using Server.Shell;

namespace Server.Tests;

public class AppInsightsTests
{
    /// <summary>
    /// Only a percentage of 50 is logged. 150 and an unset percentage log nothing. The logged JSON
    /// writes 50 as 50.0.
    /// </summary>
    [Theory]
    [InlineData("50", true)]
    [InlineData("150", false)]
    [InlineData(null, false)]
    public void StartedServer_LogsSamplingSettings_OnlyForAPercentageInRange(string? percentage, bool logged)
    {
        using var server = StartWithSampling(("Percentage", percentage), ("ExcludedTypes__0", "Request"));

        var log = string.Concat(Directory.GetFiles(Path.Combine(server.DataDir, "Logs")).Select(File.ReadAllText));
        Assert.Equal(logged, log.Contains("Sampling enabled: {\"Percentage\":50.0,\"ExcludedTypes\":[\"Request\"]"));
        Assert.Equal(logged, log.Contains("Sampling enabled:"));
    }

    [Fact]
    public void StartedServer_SamplesAwayOnlyPlainTraces_KeepingExcludedTypesAndSevereTraces()
    {
        using var server = StartWithSampling(("Percentage", "0"), ("ExcludedTypes__0", "Request"), ("ExcludedTypes__1", "Exception"),
            ("ExcludedMinSeverityLevel", "Warning"));
        // Reads the controller's private _webHost field, so renaming that field breaks this test.
        var webHost = (IWebHost)typeof(WebHostController).GetField("_webHost", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server.Controller)!;
        var configuration = webHost.Services.GetRequiredService<TelemetryConfiguration>();
        var sent = new List<ITelemetry>();
        // The replacement channel collects whatever leaves the processor chain, so nothing is
        // sent.
        configuration.TelemetryChannel = new Channel(sent);
        var chain = configuration.TelemetryProcessors[0];

        // At 0 percent every sampled item is dropped. Only excluded types and traces at Warning or
        // above survive: 20 requests, 20 exceptions and 20 warnings.
        for (var i = 0; i < 20; i++)
        {
            chain.Process(new RequestTelemetry());
            chain.Process(new ExceptionTelemetry(new InvalidOperationException()));
            chain.Process(new TraceTelemetry("warning", SeverityLevel.Warning));
            chain.Process(new TraceTelemetry("information", SeverityLevel.Information));
        }

        Assert.Equal(20, sent.OfType<RequestTelemetry>().Count());
        Assert.Equal(20, sent.OfType<ExceptionTelemetry>().Count());
        Assert.Equal(["warning"], sent.OfType<TraceTelemetry>().Select(trace => trace.Message).Distinct());
        Assert.Equal(20, sent.OfType<TraceTelemetry>().Count());
    }

    private static TestServer StartWithSampling(params (string Name, string? Value)[] settings)
    {
        var server = new TestServer();
        foreach (var (name, value) in settings)
        {
            // A double underscore maps to ':' in configuration keys, so these bind into the
            // AppInsightsSampling section.
            Environment.SetEnvironmentVariable("AppInsightsSampling__" + name, value);
        }

        try
        {
            server.Start();
            return server;
        }
        finally
        {
            // Cleared even when Start throws, so the settings do not reach other tests.
            foreach (var (name, _) in settings)
            {
                Environment.SetEnvironmentVariable("AppInsightsSampling__" + name, null);
            }
        }
    }

    /// <summary>
    /// A trace at or above the minimum severity, or whose category matches "Microsoft" in any case,
    /// gets 100 percent. Others keep 50. Every item is passed on.
    /// </summary>
    [Theory]
    [InlineData(SeverityLevel.Warning, null, 100)]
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

    private class Channel(List<ITelemetry> items) : ITelemetryChannel
    {
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    private class Sink(List<ITelemetry> items) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => items.Add(item);
    }
}
