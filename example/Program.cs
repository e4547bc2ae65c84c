using System;
using System.Threading;
using OpenTelemetry;
using OpenTelemetry.Metrics;

// Collects the runtime's counters for a few seconds (default 3, or the first argument),
// then disposes the provider so that the console exporter prints them.
int seconds = args.Length > 0 ? int.Parse(args[0]) : 3;

var builder = Sdk.CreateMeterProviderBuilder();
builder.AddCyvatraSystemRuntimeMetrics();
using (builder.AddConsoleExporter().Build())
{
    Thread.Sleep(TimeSpan.FromSeconds(seconds));
}
