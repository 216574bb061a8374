/*
 * Destructuring attribute that logs a property or type as a single ScalarValue instead of
 * splitting it into fields. With isMutable true, the value is stored as its ToString() text at
 * logging time, so later changes to the object cannot alter the event. Otherwise the object itself
 * is stored. A null value stays null in both modes.
 */
using Norrabex.Serilog.Attributes.Abstractions;
using Norrabex.Json;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class LogAsScalarAttribute : NorrabexPropertyDestructuringAttribute
{
    private readonly bool m_isMutable;

    public LogAsScalarAttribute(bool isMutable = false)
    {
        m_isMutable = isMutable;
    }

    public LogEventPropertyValue CreateLogEventPropertyValue(object? value, ILogEventPropertyValueFactory f)
    {
        var scalar = m_isMutable ? value == null ? null : value.ToString() : value;
        return new ScalarValue(scalar);
    }

    public override bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object? value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventProperty? property)
    {
        property = new LogEventProperty(name, CreateLogEventPropertyValue(value, propertyValueFactory));
        return true;
    }
}
