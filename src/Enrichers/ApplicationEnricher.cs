/*
 * Adds an ApplicationName property to every log event, taken from the service_name configuration
 * key. When the key is absent it falls back to the machine name. An ApplicationName already on the
 * event is kept.
 */
using Microsoft.Extensions.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Enrichers;

internal class ApplicationEnricher : ILogEventEnricher
{
    private IConfiguration Configuration;

    public ApplicationEnricher(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "ApplicationName",
            () => Configuration.GetValue("service_name", Environment.MachineName)));
    }

    private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object?> func)
    {
        return factory.CreateProperty(key, func.Invoke());
    }
}
