using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;

namespace Cyvatra.Libraries.CSharp.Server.Metrics.SystemRuntime;

/// <summary>
/// This meter uses the EventListener to listen for .NET native metrics and implements relevant observers to bridge the native metrics to the Meter API for publication of those metrics via open telemetry
/// </summary>
public class SystemRuntimeMeter : EventListener
{
    /// <summary>
    /// The meter and the event source share this name, so one string both filters sources and
    /// registers the meter with the provider.
    /// </summary>
    private readonly string _meterName = "System.Runtime"; 
    
    /// <summary>
    /// The meter
    /// </summary>
    private readonly Meter _meter;

    /// <summary>
    /// The available counters
    /// </summary>
    private readonly Dictionary<string, ObservableCounter<long>> _counters;
    
    /// <summary>
    /// Keyed by counter name; an instrument is created once per name, on the first event that
    /// carries it.
    /// </summary>
    private readonly Dictionary<string, ObservableGauge<double>> _gauges;
    
    /// <summary>
    /// The available counter values (gauges will just have a value reference in this list)
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values;

    /// <summary>
    /// The counter values
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _counterValues;
    
    /// <summary>
    /// Defines an event counter metric value
    /// </summary>
    private class CounterData
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
        public string? DisplayUnits { get; set; }
        public MetricTypes MetricType { get; set; }
    }

    /// <summary>
    /// The metric types spread across .NET's various event counters available
    /// </summary>
    private enum MetricTypes : byte
    {
        Counter,
        Gauge,
        Histogram,
        Summary
    }

    public SystemRuntimeMeter()
    {
        _meter = new Meter(this._meterName);
        _counters = new Dictionary<string, ObservableCounter<long>>();
        _gauges = new Dictionary<string, ObservableGauge<double>>();
        _values = new ConcurrentDictionary<string, string>();
        _counterValues = new ConcurrentDictionary<string, long>();
    }

    public string MeterName => _meterName;
    /// <summary>
    /// Subscribes to specific event sources
    /// </summary>
    /// <param name="source">The source.</param>
    protected override void OnEventSourceCreated(EventSource source)
    {
        if (!source.Name.Equals(MeterName))
        {
            return;
        }
            
            
        // The interval argument makes the runtime source publish counter payloads every second;
        // without it no "EventCounters" events arrive.
        EnableEvents(source, EventLevel.Verbose, EventKeywords.All, new Dictionary<string, string>
        {
            ["EventCounterIntervalSec"] = "1"
        });
    }
    
    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        // early exit if this isn't an system runtime counters event
        if (!eventData.EventName!.Equals("EventCounters") || !eventData.EventSource.Name.Equals(MeterName))
        {
            return;
        }

        // Each payload item is a dictionary describing one counter; items of other types are
        // skipped.
        foreach (IDictionary<string, object> eventPayload in eventData.Payload!.OfType<IDictionary<string, object>>())
        {
            CounterData metric = GetRelevantMetric(eventPayload);
            // The latest raw text is stored before the instrument exists, so the first observation
            // already finds a value.
            _values[metric.Name!] = metric.Value!;
    
            switch (metric.MetricType)
            {
                case MetricTypes.Counter:
                    IncrementCount(metric.Name!, counterName => ParseToLong(counterName));
                    AddCounter(metric);
                    break;
                case MetricTypes.Gauge:
                    AddGauge(metric);
                    break;
                case MetricTypes.Histogram:
                    break;
                case MetricTypes.Summary:
                    break;
                default:
                    break;
            }
        }
    }
    
    /// <summary>
    /// Gets the relevant metric.
    /// </summary>
    /// <param name="eventPayload">The event payload</param>
    /// <returns>CounterData.</returns>
    private static CounterData GetRelevantMetric(IDictionary<string, object> eventPayload)
    {
        string counterName = string.Empty;
        string counterValue = string.Empty;
        string counterDisplayUnits = string.Empty;
        MetricTypes metricType = MetricTypes.Counter;
            
        if (eventPayload.TryGetValue("Name", out object? name))
        {
            counterName = name.ToString();
        }

        // Increment is checked after Mean, so a payload carrying both is treated as a counter. A
        // payload with neither stays a counter with an empty value.
        if (eventPayload.TryGetValue("Mean", out object? value))
        {
            counterValue = value.ToString();
            metricType = MetricTypes.Gauge;
        }

        if (eventPayload.TryGetValue("Increment", out value))
        {
            counterValue = value.ToString();
            metricType = MetricTypes.Counter;
        }

        if (eventPayload.TryGetValue("DisplayUnits", out object? displayUnits))
        {
            counterDisplayUnits = displayUnits.ToString();
        }

        return new CounterData
        {
            Name = counterName,
            Value = counterValue,
            DisplayUnits = counterDisplayUnits,
            MetricType = metricType
        };
    }

    /// <summary>
    /// Adds an observable counter.
    /// </summary>
    /// <param name="data">The counter data.</param>
    private void AddCounter(CounterData data)
    {
        if (_counters.ContainsKey(data.Name!))
        {
            return;
        }

        // The callback runs on collection, not per event; it reports the total that each event's
        // increment was added to, so the total does not depend on how often collection runs.
        var counter = _meter.CreateObservableCounter
            (
                name: data.Name!, 
                observeValue: () => 
                (
                    _counterValues[data.Name!]
                ),
                unit: data.DisplayUnits,
                description: null
            );
        _counters.Add(data.Name!, counter);
    }

    private void AddGauge(CounterData data)
    {
        if (_gauges.ContainsKey(data.Name!))
        {
            return;
        }
            
        // The gauge reports whatever mean was stored last, e.g. "12.5" is observed as 12.5 until
        // the next event replaces it.
        var gauge = _meter.CreateObservableGauge
        (
            name: data.Name!, 
            observeValue: () => 
            (
                // the values from the listener are kept in a dictionary and read here
                ParseToDouble(data.Name!)
            ),
            unit: data.DisplayUnits,
            description: null
        );
        _gauges.Add(data.Name!, gauge);
    }
    
    /// <summary>
    /// dotnet spits out values and then we have to accumulate them...yea its weird
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="converter">The converter function</param>
    /// <returns>long</returns>
    private long IncrementCount(string key, Func<string, long> converter)
    {
        // check for key in dictionary and init to zero if not
        if (!_counterValues.ContainsKey(key))
        {
            // A new key starts at zero, so the first event's increment is the total, e.g. 0 + 3 = 3,
            // then 3 + 2 = 5 on the next event.
            _counterValues[key] = 0;
        }

        // inc
        return _counterValues[key] = _counterValues[key] + converter(key);
    }

    private double ParseToDouble(string counterName)
    {
        if (!_values.TryGetValue(counterName, out string? value))
        {
            // NaN, rather than zero, is reported when no value was stored or the text does not
            // parse.
            return double.NaN;
        }
        // A null provider parses with the current culture, so the decimal separator follows the
        // process culture.
        if (!double.TryParse(value, NumberStyles.Any, null, out double parsedValue))
        {
            return double.NaN;
        }

        return parsedValue;
    }
    
    private long ParseToLong(string counterName)
    {
        if (!_values.TryGetValue(counterName, out string? value))
        {
            // A missing or unparsable value adds zero, leaving the running total unchanged.
            return 0;
        }

        // A fractional increment such as "1.5" fails to parse as long and adds zero.
        if (!long.TryParse(value, NumberStyles.Any, null, out long parsedValue))
        {
            return 0;
        }

        return parsedValue;
    }

}
