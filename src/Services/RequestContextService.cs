/*
 * Captures a snapshot of the current HTTP request when the service is constructed and exposes its
 * headers, path, method, client IP, payload and timing as plain properties. The values are read
 * once in the constructor, so later changes to the request do not show up here. Without a current
 * HTTP context, every property keeps its default and HasContext reports false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Norrabex.Serilog.Services.Abstractions;

using Microsoft.AspNetCore.Http;

namespace Norrabex.Serilog.Services;

internal class RequestContextService : IRequestContextService {
    private readonly HttpContext? _context;

    public RequestContextService(IHttpContextAccessor accessor) {
        _context = accessor.HttpContext;
        if (_context is null) return;
        ConfigureContext(_context);
    }

    public Dictionary<string, string> Headers { get; private set; } = new();
    public long ContentLength { get; private set; }
    public string Path { get; private set; } = string.Empty;
    public string Query { get; private set; } = string.Empty;
    public string Method { get; private set; } = string.Empty;
    public object? Payload { get; private set; }
    public string ContentType { get; private set; } = string.Empty;
    public string Host { get; private set; } = string.Empty;
    public string Ip { get; private set; } = string.Empty;
    public DateTime StartTime { get; private set; }
    public string OriginalPath { get; private set; }
    public string UserAgent { get; private set; } = string.Empty;

    public HttpContext? GetContext() => _context;

    public bool HasContext() => _context is not null;

    private void ConfigureContext(HttpContext context) {
        var request = context.Request;

        // The Authorization header is left out, matched case-insensitively. Each header's multiple
        // values are joined with commas, so two Accept values become one comma-separated string.
        Headers = context.Request.Headers.Where(x => !"authorization".Equals(x.Key, StringComparison.CurrentCultureIgnoreCase))
            .ToDictionary(x => x.Key, x => string.Join(",", x.Value.ToList()));
        UserAgent = context.Request.Headers.UserAgent.ToString();
        Path = context.Request.Path.ToString();
        Query = context.Request.QueryString.ToString();
        Method = context.Request.Method;
        ContentType = context.Request.ContentType ?? string.Empty;
        ContentLength = context.Request.ContentLength.GetValueOrDefault();
        // Payload, start time and original path come from the request's Items under fixed keys.
        // They hold only values stored there before this service is first resolved in the request
        // scope.
        Payload = context.Items["RequestPayload"];
        StartTime = ConvertUtils.GetDateTime(context.Items["RequestStartTime"], default);
        // Host combines scheme, host and path into the full request address, without the query
        // string.
        Host = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}";
        OriginalPath = ConvertUtils.GetString(context.Items["RequestOriginalPath"], string.Empty);
        Ip = request.GetIp();
    }
}
