/*
 * Marks a property, method or class for exclusion from logs: TryCreateLogEventProperty always
 * reports failure with a null property, whatever value it is given.
 */
using System.Diagnostics.CodeAnalysis;
using Norrabex.Json;
using Norrabex.Serilog.Attributes.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
public class NotLoggedAttribute : NorrabexPropertyDestructuringAttribute
{
    public override bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object value, 
        ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventProperty? property)
    {
        property = null;
        return false;
    }
}
