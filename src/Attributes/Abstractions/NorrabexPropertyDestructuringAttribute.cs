/*
 * Base for property attributes that decide how a value is written to a log event; a false result
 * comes with a null property.
 */
using System.Diagnostics.CodeAnalysis;
using Norrabex.Json;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes.Abstractions;

public abstract class NorrabexPropertyDestructuringAttribute : Attribute
{
    public abstract bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object value,
        ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventProperty? property);
}
