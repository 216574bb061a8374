/*
 * Destructuring attribute for sensitive properties: the value reaches the log only after passing
 * through RijndaelEncrypt. Strings are encrypted directly and string sequences element by element.
 * Any other value is first serialized with the supplied IJsonSerializer, and the resulting text is
 * encrypted.
 */
using Norrabex.Serilog.Attributes.Abstractions;
using Norrabex.Json;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class LogCipherAttribute : NorrabexPropertyDestructuringAttribute
{
    public override bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object? value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventProperty? property)
    {
        property = new LogEventProperty(name, CreateValue(serializer, value));
        return true;
    }

    private static string FormatEncryptedValue(string val)
    {
        // Null and empty strings are returned unchanged, so they appear in the log as null or
        // empty.
        return string.IsNullOrEmpty(val) ? val : val.RijndaelEncrypt();
    }

    private static LogEventPropertyValue CreateValue(IJsonSerializer serializer, object? value)
    {
        switch (value)
        {
            // A single string is an IEnumerable of char, not of string, so it skips this case and
            // reaches the next one.
            case IEnumerable<string> e:
                return new SequenceValue(e.Select(s => new ScalarValue(FormatEncryptedValue(s))));
            case string s:
                return new ScalarValue(FormatEncryptedValue(s));
            default:
                return new ScalarValue(FormatEncryptedValue(serializer.Serialize(value)));
        }
    }
}
