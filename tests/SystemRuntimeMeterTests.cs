using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using Xunit;

namespace Cyvatra.SystemRuntime.Tests;

// Each test builds a provider as a caller does and reads what its exporter receives. The runtime
// publishes its counters once a second, so the tests poll instead of sleeping a fixed time.
public class SystemRuntimeMeterTests
{
    private readonly List<MetricSnapshot> _exported = new();

    private MeterProvider BuildProvider()
    {
        var builder = Sdk.CreateMeterProviderBuilder();
        builder.AddCyvatraSystemRuntimeMetrics();
        return builder.AddInMemoryExporter(_exported).Build();
    }

    // Flushes until the named metric of meter "System.Runtime" is exported and "until" holds, up
    // to 15 s; a garbage collection between flushes keeps the GC counters moving.
    private MetricSnapshot? Poll(MeterProvider provider, string name, Func<MetricSnapshot, bool>? until = null)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            _exported.Clear();
            provider.ForceFlush();
            var metric = _exported.LastOrDefault(m => m.Name == name && m.MeterName == "System.Runtime");
            if (metric != null && (until == null || until(metric)))
            {
                return metric;
            }
            GC.Collect();
            Thread.Sleep(200);
        }
        return null;
    }

    [Fact]
    public void MeanCounterIsExportedAsGauge()
    {
        using var provider = BuildProvider();

        var metric = Poll(provider, "working-set");

        Assert.NotNull(metric);
        Assert.Equal(MetricType.DoubleGauge, metric.MetricType);
        Assert.Equal("MB", metric.Unit);
        Assert.True(metric.MetricPoints.Single().GetGaugeLastValueDouble() > 0);
    }

    [Fact]
    public void IncrementingCounterIsExportedAsGrowingTotal()
    {
        using var provider = BuildProvider();

        // Poll collects garbage about five times a second: a running total soon passes 15, the
        // bare last increment of one second does not.
        var metric = Poll(provider, "gen-0-gc-count", m => m.MetricPoints.Single().GetSumLong() >= 15);

        Assert.NotNull(metric);
        Assert.Equal(MetricType.LongSum, metric.MetricType);
        // The runtime sends an increment once a second, so of three flushes a few milliseconds
        // apart at most one sees the total change; re-adding the last increment changes it on each.
        var totals = Enumerable.Range(0, 3).Select(_ => Poll(provider, "gen-0-gc-count")!.MetricPoints.Single().GetSumLong());
        Assert.True(totals.Distinct().Count() <= 2);
    }

    [Fact]
    public void OtherEventSourcesAreLeftAlone()
    {
        using var source = new OtherSource();
        using var listener = new OtherSourceListener();
        using var provider = BuildProvider();

        Assert.NotNull(Poll(provider, "working-set", _ => listener.Payloads >= 2));
        Assert.DoesNotContain(OtherSource.CounterName, _exported.Select(m => m.Name));
    }

    [EventSource(Name = SourceName)]
    private sealed class OtherSource : EventSource
    {
        public const string SourceName = "Cyvatra-Tests-Other";
        public const string CounterName = "other-counter";

        private readonly PollingCounter _counter;

        public OtherSource()
        {
            _counter = new PollingCounter(CounterName, this, () => 42);
        }
    }

    // Enables the other source with a counter interval, as a second tool in the process would.
    private sealed class OtherSourceListener : EventListener
    {
        private int _payloads;

        public int Payloads => _payloads;

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == OtherSource.SourceName)
            {
                EnableEvents(source, EventLevel.Verbose, EventKeywords.All,
                    new Dictionary<string, string?> { ["EventCounterIntervalSec"] = "1" });
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            if (eventData.EventSource.Name == OtherSource.SourceName && eventData.EventName == "EventCounters")
            {
                Interlocked.Increment(ref _payloads);
            }
        }
    }
}
