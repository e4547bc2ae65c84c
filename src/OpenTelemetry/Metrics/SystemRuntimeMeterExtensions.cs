/*
 * Creates a runtime event-counter listener and registers its meter name with the OpenTelemetry
 * provider, so the bridged runtime metrics get collected.
 */
using Cyvatra.Libraries.CSharp.Server.Metrics.SystemRuntime;

namespace OpenTelemetry.Metrics;

public static class SystemRuntimeMeterExtensions
{
    public static void AddCyvatraSystemRuntimeMetrics(this MeterProviderBuilder builder)
    {
        var runtimeInstrumentation = new SystemRuntimeMeter();
        // The name comes from the instance, so the provider subscribes to the meter that instance
        // created.
        builder.AddMeter(runtimeInstrumentation.MeterName);
    }
}
