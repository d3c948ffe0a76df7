using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;

namespace Server.Tests;

public class SamplingTests
{
    [Theory]
    [InlineData("150", "Microsoft", false, false)]
    [InlineData("50", null, false, true)]
    [InlineData("50", "Microsoft", true, true)]
    public void ProcessorChainFollowsTheSettings(string percentage, string? category, bool overrides, bool samples)
    {
        using var factory = new ServerFactory();
        var run = factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("AppInsightsSampling:Percentage", percentage);
            if (category != null)
                b.UseSetting("AppInsightsSampling:ExcludedCategories:0", category);
        });
        var types = run.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors.Select(a => a.GetType()).ToList();
        Assert.Equal(overrides, types.Contains(typeof(ExtendedSamplingTelemetryProcessor)));
        Assert.Equal(samples, types.Contains(typeof(SamplingTelemetryProcessor)));
        // Adaptive sampling must never be in the chain, whatever the settings.
        Assert.DoesNotContain(typeof(AdaptiveSamplingTelemetryProcessor), types);
        if (overrides)
            Assert.Equal(types.IndexOf(typeof(ExtendedSamplingTelemetryProcessor)) + 1, types.IndexOf(typeof(SamplingTelemetryProcessor)));
    }

    [Fact]
    public void EveryExcludedTypeIsKeptWhole()
    {
        using var factory = new ServerFactory();
        var run = factory.WithWebHostBuilder(b => b.UseSetting("AppInsightsSampling:Percentage", "10")
            .UseSetting("AppInsightsSampling:ExcludedTypes:0", "Request").UseSetting("AppInsightsSampling:ExcludedTypes:1", "Event"));
        var sink = run.Services.GetRequiredService<TelemetryConfiguration>().DefaultTelemetrySink;
        var passed = new List<ITelemetry>();
        // Replacing the channel captures whatever reaches the end of the chain.
        sink.TelemetryChannel = new Channel(passed);
        for (var i = 0; i < 1000; i++)
        {
            foreach (ITelemetry item in new ITelemetry[] { new RequestTelemetry(), new EventTelemetry("e"), new TraceTelemetry("t") })
                sink.TelemetryProcessors[0].Process(item);
        }

        // Every excluded type passes. Traces are sampled at 10%, about 100 of 1000, and the 1 to
        // 300 range leaves room for sampling variance.
        Assert.Equal(1000, passed.Count(a => a is RequestTelemetry));
        Assert.Equal(1000, passed.Count(a => a is EventTelemetry));
        Assert.InRange(passed.Count(a => a is TraceTelemetry), 1, 300);
    }

    [Fact]
    public void ExcludedCategoryPrefixOrSeverityKeepsTheItem()
    {
        var passed = new List<ITelemetry>();
        // Prefixes match regardless of case, so "oblatix.Server" is kept by "Oblatix.".
        var processor = new ExtendedSamplingTelemetryProcessor(new Collector(passed), ["Oblatix."], SeverityLevel.Error);
        TraceTelemetry[] items = [Trace("oblatix.Server", SeverityLevel.Information), Trace("Microsoft", SeverityLevel.Critical),
            Trace("Microsoft", SeverityLevel.Warning)];
        foreach (var item in items)
            processor.Process(item);
        // Kept items get SamplingPercentage 100 and the others stay null. All of them are passed
        // on, in order.
        Assert.Equal([100, 100, null], items.Select(a => ((ISupportSampling)a).SamplingPercentage));
        Assert.Equal(items, passed);
    }

    private static TraceTelemetry Trace(string category, SeverityLevel level) =>
        new("message", level) { Properties = { ["CategoryName"] = category } };

    private class Collector(List<ITelemetry> items) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => items.Add(item);
    }

    private class Channel(List<ITelemetry> items) : ITelemetryChannel
    {
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }
}
