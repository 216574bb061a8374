/*
 * Masks string values for structured logs, keeping ShowFirst leading and ShowLast trailing
 * characters and replacing the rest with asterisks. TryCreateLogEventProperty always succeeds and
 * builds the property from CreateValue. CreateValue masks each element of a string sequence
 * separately, passes DateTime values through unchanged and logs any other type as a null scalar.
 * Null or empty strings are returned as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norrabex.Json;
using Norrabex.Serilog.Attributes.Abstractions;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class LogMaskedAttribute : NorrabexPropertyDestructuringAttribute
{
    private const char MASK_CHARACTER = '*';

    public int ShowFirst { get; set; }

    public int ShowLast { get; set; }

    private string FormatMaskedValue(string val)
    {
        if (string.IsNullOrEmpty(val)) return val;

        // A negative count matches no case, so the default returns the value unmasked.
        switch (ShowFirst, ShowLast)
        {
            case (0, 0):
                return new string(MASK_CHARACTER, val.Length);

            case (0, > 0):
            {
                // Example: "abcdef" with ShowLast 2 gives "****ef"; a ShowLast longer than the
                // value returns it whole.
                var last = ShowLast <= val.Length ? val[^ShowLast..] : val;
                return ShowLast > val.Length ? last : new string(MASK_CHARACTER, val.Length - ShowLast) + last;
            }

            case (> 0, 0):
                return val[..Math.Min(ShowFirst, val.Length)] + (ShowFirst > val.Length
                    ? string.Empty
                    : new string(MASK_CHARACTER, val.Length - ShowFirst));

            case (> 0, > 0):
                // Example: "secret12" with 2 and 2 gives "se****12"; if the kept characters cover
                // the whole value, nothing is masked.
                if (ShowFirst + ShowLast >= val.Length) return val;

                return val[..ShowFirst] + 
                       new string(MASK_CHARACTER, val.Length - ShowFirst - ShowLast) + 
                       val[^ShowLast..];

            default:
                return val;
        }
    }

    public override bool TryCreateLogEventProperty(IJsonSerializer serializer, string name, object value,
        ILogEventPropertyValueFactory propertyValueFactory, out LogEventProperty property)
    {
        property = new LogEventProperty(name, CreateValue(value));
        return true;
    }

    private LogEventPropertyValue CreateValue(object value)
    {
        return value switch
        {
            IEnumerable<string> val => new SequenceValue(val.Select(s => new ScalarValue(FormatMaskedValue(s)))),
            string val => new ScalarValue(FormatMaskedValue(val)),
            DateTime val => new ScalarValue(val),
            _ => new ScalarValue(null)
        };
    }
}
