/*
 * Copies the trace and span identifiers of the current Activity onto each event so logs can be
 * matched to traces. Events written outside any Activity get none of these properties. Values
 * already present on the event are left alone.
 */
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Enrichers;

internal class ScopeEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var activity = System.Diagnostics.Activity.Current;
        if (activity == null)
            return;
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "TraceId", () => activity.TraceId.ToHexString()));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "SpanId", () => activity.SpanId.ToHexString()));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "ParentSpanId",
            () => activity.ParentSpanId.ToHexString()));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "ParentId", () => activity.ParentId));
    }

    private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object?> func)
    {
        return factory.CreateProperty(key, func.Invoke());
    }
}
