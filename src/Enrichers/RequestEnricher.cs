/*
 * Attaches request details to every log event by resolving IRequestContextService from a new
 * service scope. When that service or an active request is missing, only RequestStartTime is set,
 * to the current time. Otherwise the service's headers, path, query, method, content details,
 * payload, host, client IP, user agent and original route overwrite any existing values.
 * Forwarding headers and the JWT username are added only when absent.
 */
using Norrabex.Serilog.Services.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Enrichers;

internal class RequestEnricher : ILogEventEnricher
{
    private IServiceProvider _provider;

    public RequestEnricher(IServiceProvider provider)
    {
        _provider = provider;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // A scope is created for each event so that scoped services can be resolved from this
        // enricher, and disposed when the event is enriched.
        using var scope = _provider.CreateScope();
        var services = scope.ServiceProvider;
        var context = services.GetService<IRequestContextService>();

        // This placeholder is replaced by the context's StartTime further down whenever a request
        // is active.
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestStartTime", () => DateTime.Now));

        if (context == null)
            return;

        if (!context.HasContext())
            return;

        var http = context.GetContext();

        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestHeaders", () => context.Headers));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestPath", () => context.Path));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestQueryString", () => context.Query));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestMethod", () => context.Method));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestContentType", () => context.ContentType));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestContentLength",
            () => context.ContentLength));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestPayload", () => context.Payload));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestHost", () => context.Host));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestIp", () => context.Ip));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestUserAgent", () => context.UserAgent));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestStartTime", () => context.StartTime));
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "RequestOriginalPath",
            () => context.OriginalPath));
        // AddPropertyIfAbsent keeps values that callers already pushed, for example through
        // LogContext. Each header is null when GetContext returned no HttpContext.
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "ForwardedHost",
            () => http == null ? null : LoggingUtils.GetHeader(http, "X-Forwarded-Host")));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "ForwardedPrefix",
            () => http == null ? null : LoggingUtils.GetHeader(http, "X-Forwarded-Prefix")));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "SourceSystem",
            () => http == null ? null : LoggingUtils.GetHeader(http, "src-system")));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "OriginalForwardedFor",
            () => http == null ? null : LoggingUtils.GetHeader(http, "x-original-forwarded-for")));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "OriginalHost",
            () => http == null ? null : LoggingUtils.GetHeader(http, "original-host")));
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "Username", () => GetUsername(http)));
    }

    private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object?> func)
    {
        return factory.CreateProperty(key, func.Invoke(), true);
    }

    /// <summary>
    /// Finds the Authorization header in any casing, removes the "Bearer " text and parses the rest
    /// with JwtSecurityTokenHandler.ReadToken to read the preferred_username claim. Every failure
    /// path yields an empty string: no context, no header, an unreadable or non-JWT token, a parse
    /// exception or a missing claim.
    /// </summary>
    private static string GetUsername(HttpContext? context)
    {
        if (context == null)
            return string.Empty;

        var authorization = context.Request.Headers
            .FirstOrDefault(x => "authorization".Equals(x.Key, StringComparison.CurrentCultureIgnoreCase)).Value
            .ToString();
        if (string.IsNullOrEmpty(authorization))
            return string.Empty;
        // Replace removes every "Bearer " occurrence, so "Bearer abc" becomes "abc". A value
        // without the prefix is tried as is.
        var token = authorization.Replace("Bearer ", string.Empty);
        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        if (!handler.CanReadToken(token))
            return string.Empty;
        try
        {
            var result = handler.ReadToken(token);
            if (result is not System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwt)
                return string.Empty;
            return jwt.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
