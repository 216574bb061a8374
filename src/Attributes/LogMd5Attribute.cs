/*
 * Replaces a property's logged value with the result of Md5Hashing. Strings are hashed directly
 * and string sequences element by element. Any other value is first serialized with the given
 * serializer, and that text is hashed. Null or empty strings pass through, and
 * TryCreateLogEventProperty always succeeds.
 */
using Norrabex.Json;
using Norrabex.Serilog.Attributes.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class LogMd5Attribute : NorrabexPropertyDestructuringAttribute
{
    public override bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object value, 
        ILogEventPropertyValueFactory propertyValueFactory, out LogEventProperty property)
    {
        property = new LogEventProperty(name, CreateValue(serializer, value));
        return true;
    }

    private static string FormatHashedValue(string val)
    {
        return string.IsNullOrEmpty(val) ? val : val.Md5Hashing();
    }

    private static LogEventPropertyValue CreateValue(IJsonSerializer serializer, object value)
    {
        return value switch
        {
            IEnumerable<string> val => new SequenceValue(val.Select(s => new ScalarValue(FormatHashedValue(s)))),
            string val => new ScalarValue(FormatHashedValue(val)),
            _ => new ScalarValue(FormatHashedValue(serializer.Serialize(value)))
        };
    }
}
