/*
 * Registers structured console logging, the MVC filters and the services that feed request details
 * into log events, and supplies small request and reflection helpers that the rest of the logging
 * code calls. When the logger is built, the enrichers registered here are resolved and applied in
 * registration order. The log context and a fixed log type are then added, the custom
 * destructuring policy is installed, and output goes through an async console sink formatted by
 * the template service. The helpers cover client IP lookup, header lookup, inherited property
 * listing and attribute lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

using Norrabex.Serilog;
using Norrabex.Serilog.Attributes;
using Norrabex.Serilog.Attributes.Abstractions;
using Norrabex.Serilog.Policies;
using Norrabex.Serilog.Services;
using Norrabex.Serilog.Services.Abstractions;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Templates;

namespace Norrabex.Serilog;

internal static class LoggingUtils {
    internal static WebApplicationBuilder ConfigureSerilog(WebApplicationBuilder builder) {
        builder.Services.AddSerilog((sp, configuration) => {
            // Framework namespaces only emit Fatal events, so normal output comes from the
            // application's own log calls.
            configuration.MinimumLevel.Override("Microsoft", LogEventLevel.Fatal)
                .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Fatal)
                .MinimumLevel.Override("System", LogEventLevel.Fatal)
                .MinimumLevel.Override("Elastic", LogEventLevel.Fatal);

            // Enrichers and the template service are resolved from one scope created when this
            // callback runs, so those same instances serve every later event.
            var scope = sp.CreateScope();
            var services = scope.ServiceProvider;
            var serilogTemplateService = services.GetRequiredService<ISerilogTemplateService>();
            // Enrichers run in the order they are registered below, and the fixed LogType property
            // is added only when no earlier enricher or context property has set it.
            configuration = services.GetServices<ILogEventEnricher>()
                .Aggregate(configuration, (current, enricher) => current.Enrich.With(enricher))
                .Enrich.FromLogContext()
                .Enrich.WithProperty("LogType", "LOGIC")
                .Destructure.With(new NorrabexDestructuringPolicy(sp));

            // Events are queued and written to the console by a background worker, so log calls do
            // not wait on console output.
            configuration.WriteTo.Async(wt => wt
                .Console(formatter: new ExpressionTemplate(serilogTemplateService.GetTemplate())));
        });

        // The three filters are added globally to every MVC action, in this order.
        builder.Services.Configure<MvcOptions>(options => {
            options.Filters.Add<Serilog.Filters.SerilogExecutionFilter>();
            options.Filters.Add<Serilog.Filters.SerilogResultFilter>();
            options.Filters.Add<Serilog.Filters.SerilogExceptionFilter>();
        });

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<ISerilogTemplateService, SerilogTemplateService>();
        builder.Services.AddSingleton<Norrabex.Json.IJsonSerializer, Norrabex.Json.NorrabexJsonSerializer>();
        builder.Services.AddSingleton<IAspNetCoreTransformService, NorrabexAspNetCoreTransformService>();
        builder.Services.AddScoped<IRequestContextService, RequestContextService>();
        builder.Services.AddScoped<ILogEventEnricher, Enrichers.RequestEnricher>();
        builder.Services.AddScoped<ILogEventEnricher, Enrichers.ApplicationEnricher>();
        builder.Services.AddScoped<ILogEventEnricher, Enrichers.ScopeEnricher>();
        builder.Services.AddScoped<ILogEventEnricher, Enrichers.LogLevelEnricher>();

        return builder;
    }

    /// <summary>
    /// Headers are checked in a fixed precedence and the first one present wins. Its full text is
    /// returned, so several values stay comma-joined. With none of them present, the connection's
    /// remote address is used, or an empty string when that is unknown.
    /// </summary>
    internal static string GetIp(this HttpRequest request) {
        if (request.Headers.TryGetValue("x-original-forwarded-for", out var originalForwardedForIp)) {
            return originalForwardedForIp.ToString();
        }

        if (request.Headers.TryGetValue("x-real-ip", out var realIp)) {
            return realIp.ToString();
        }

        if (request.Headers.TryGetValue("x-forwarded-for", out var forwarded)) {
            return forwarded.ToString();
        }

        return request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Walks from the given type up through its base types and lazily yields each public, readable
    /// instance property. A name seen on a derived type hides same-named base properties, and
    /// indexers named Item are skipped.
    /// </summary>
    internal static IEnumerable<PropertyInfo> GetPropertiesRecursive(this Type type) {
        var seenNames = new HashSet<string>();
        var currentTypeInfo = type.GetTypeInfo();
        while (currentTypeInfo.AsType() != typeof(object)) {
            var propertyInfos = currentTypeInfo.DeclaredProperties.Where(p => p.GetMethod is
                { IsPublic: true, IsStatic: false } && p.CanRead && (p.Name != "Item" ||
                p.GetIndexParameters().Length == 0) && !seenNames.Contains(p.Name));
            foreach (var propertyInfo in propertyInfos) {
                seenNames.Add(propertyInfo.Name);
                yield return propertyInfo;
            }

            if (currentTypeInfo.BaseType != null)
                currentTypeInfo = currentTypeInfo.BaseType.GetTypeInfo();
        }
    }

    internal static bool TryGetAttribute<T>(this MemberInfo info, [NotNullWhen(true)] out T? value)
        where T : Attribute {
        value = info.GetCustomAttribute<T>();
        return value != null;
    }

    /// <summary>
    /// Matches the header name case-insensitively. When no header matches, the default entry has an
    /// empty value, so the result is an empty string.
    /// </summary>
    internal static string GetHeader(this HttpContext context, string name) {
        return context.Request.Headers
            .FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Value.ToString();
    }
}
