/*
 * Turns complex values into structured log properties. Files, HTTP responses, byte arrays and
 * streams are wrapped in model objects and destructured through those, while cancellation tokens
 * are refused. Any other type is inspected once by reflection and the outcome is cached per type.
 * That outcome is one of three: a scalar from an attribute on the type, a structure built from its
 * readable properties with per-property attributes deciding how each is written, or no handling at
 * all, so the logger's default applies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;

using Norrabex.Json;
using Norrabex.Serilog;
using Norrabex.Serilog.Attributes;
using Norrabex.Serilog.Attributes.Abstractions;
using Norrabex.Serilog.Models;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Norrabex.Serilog.Policies;

internal class NorrabexDestructuringPolicy : IDestructuringPolicy {
    /// <summary>
    /// The provider is used only to resolve the JSON serializer when a type's cache entry is first
    /// built.
    /// </summary>
    private IServiceProvider _provider;
    public NorrabexDestructuringPolicy(IServiceProvider provider) {
        _provider = provider;
    }

    /// <summary>
    /// Static, so cache entries are shared by every policy instance and kept for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, CacheEntry> _cache = new();

    /// <summary>
    /// Attempts to destructure the provided value using reflection.
    /// </summary>
    /// <param name="value">The value to destructure.</param>
    /// <param name="propertyValueFactory">Factory used to create nested property values.</param>
    /// <param name="result">The resulting structure, if destructured.</param>
    /// <returns>True, if the value was destructured, otherwise false.</returns>
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue? result) {
        switch (value) {
            // Returning false leaves cancellation tokens to the logger's default handling.
            case CancellationToken:
                result = null;
                return false;
            case IFormFile file:
                result = propertyValueFactory.CreatePropertyValue(new AspNetCoreFile(file), true);
                return true;
            case HttpResponseMessage response:
                result = propertyValueFactory.CreatePropertyValue(new AspNetCoreResponse(response), true);
                return true;
            case byte[] buffer:
                result = propertyValueFactory.CreatePropertyValue(new AspNetCoreStream(buffer), true);
                return true;
            case Stream stream:
                result = propertyValueFactory.CreatePropertyValue(new AspNetCoreStream(stream), true);
                return true;
        }
        // Types with no special case go through the per-type cache. An ignored type returns false,
        // so its result is disregarded.
        var entry = _cache.GetOrAdd(value.GetType(), this.CreateCacheEntry);
        result = entry.DestructureFunc(value, propertyValueFactory);
        return entry.CanDestructure;
    }

    private CacheEntry CreateCacheEntry(Type type) {
        // A scalar attribute on the type takes precedence over any property attributes.
        if (type.TryGetAttribute(out LogAsScalarAttribute? scalar))
            return new CacheEntry((o, f) => scalar.CreateLogEventPropertyValue(o, f));

        var properties = type.GetPropertiesRecursive().ToList();

        // When no property carries the destructuring attribute, the type is left to the logger's
        // default handling. At least one attributed property is needed for this policy to build a
        // structure.
        if (properties.TrueForAll(pi => !pi.TryGetAttribute(out NorrabexPropertyDestructuringAttribute? _)))
            return CacheEntry.Ignore;

        // Only attributed properties enter the lookup; all other properties take the plain branch
        // in MakeStructure.
        var attributes = properties.Select(pi => pi.TryGetAttribute<NorrabexPropertyDestructuringAttribute>(out var attribute) ?
            new DestructuringProperty(pi, attribute) :
            new DestructuringProperty(pi, null))
            .Where(o => o.Attribute != null)
            .ToDictionary(o => o.Property, o => o.Attribute);

        // The serializer is resolved once per type and captured by the cached delegate.
        var serializer = _provider.GetRequiredService<IJsonSerializer>();
        return new CacheEntry((o, f) => MakeStructure(serializer, o, properties, attributes, f, type));
    }

    private static StructureValue MakeStructure(IJsonSerializer serializer, object o, IEnumerable<PropertyInfo> properties, IDictionary<PropertyInfo, NorrabexPropertyDestructuringAttribute?> destructuringAttributes, ILogEventPropertyValueFactory propertyValueFactory, MemberInfo type) {
        var result = new List<LogEventProperty>();
        foreach (var pi in properties) {
            var value = SafeGetPropValue(o, pi);
            // An attributed property is written only when its attribute produces a property, so a
            // false result drops it from the output. Other properties are always written, and a
            // null value is passed as a new empty object.
            if (destructuringAttributes.TryGetValue(pi, out var attribute)) {
                if (attribute != null && attribute.TryCreateLogEventProperty(serializer, pi.Name, value, propertyValueFactory, out var log)) {
                    result.Add(log);
                }
            } else {
                result.Add(new LogEventProperty(pi.Name, propertyValueFactory.CreatePropertyValue(value ?? new object(), true)));
            }
        }

        // The structure is tagged with the type's simple name.
        return new StructureValue(result, type.Name);
    }

    /// <summary>
    /// Getter failures arrive wrapped by reflection. Each one is reported to the self log, and the
    /// value becomes a message naming the inner exception type, for example "The property accessor
    /// threw an exception: InvalidOperationException", so the rest of the event is still built.
    /// </summary>
    private static object? SafeGetPropValue(object o, PropertyInfo pi) {
        try {
            return pi.GetValue(o);
        }
        catch (TargetInvocationException ex) {
            SelfLog.WriteLine("The property accessor {0} threw exception {1}", pi, ex);
            return "The property accessor threw an exception: " + ex.InnerException!.GetType().Name;
        }
    }

    private sealed record DestructuringProperty(PropertyInfo Property, NorrabexPropertyDestructuringAttribute? Attribute);

    /// <summary>
    /// Pairs the delegate that builds a type's value with a flag saying whether the policy handles
    /// that type at all.
    /// </summary>
    private readonly struct CacheEntry {
        public CacheEntry(Func<object, ILogEventPropertyValueFactory, LogEventPropertyValue> destructureFunc) {
            CanDestructure = true;
            DestructureFunc = destructureFunc ?? throw new ArgumentNullException(nameof(destructureFunc));
        }

        private CacheEntry(bool canDestructure, Func<object, ILogEventPropertyValueFactory, LogEventPropertyValue> destructureFunc) {
            CanDestructure = canDestructure;
            DestructureFunc = destructureFunc ?? throw new ArgumentNullException(nameof(destructureFunc));
        }

        public bool CanDestructure { get; }
        public Func<object, ILogEventPropertyValueFactory, LogEventPropertyValue> DestructureFunc { get; }
        /// <summary>
        /// The ignore entry's delegate returns null, and that null is never used because
        /// TryDestructure then returns false.
        /// </summary>
        public static CacheEntry Ignore { get; } = new(false, (_, _) => null!);
    }
}
