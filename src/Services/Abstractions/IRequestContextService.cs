using Microsoft.AspNetCore.Http;

namespace Norrabex.Serilog.Services.Abstractions;

/// <summary>
/// Service interface for extracting HTTP request information from HttpContext
/// Provides methods to collect request metadata, headers, payload, and client information
/// </summary>
internal interface IRequestContextService
{
    /// <summary>
    /// HTTP request headers as key-value pairs
    /// </summary>
    Dictionary<string, string> Headers { get; }

    /// <summary>
    /// HTTP request path (e.g., /api/users/123)
    /// </summary>
    string? Path { get; }

    /// <summary>
    /// Query string with parameters
    /// </summary>
    string? Query { get; }

    /// <summary>
    /// HTTP method (GET, POST, PUT, DELETE, etc.)
    /// </summary>
    string? Method { get; }

    /// <summary>
    /// Content type of the request
    /// </summary>
    string? ContentType { get; }

    /// <summary>
    /// Length of the request body in bytes
    /// </summary>
    long ContentLength { get; }

    /// <summary>
    /// Payload data from request body
    /// </summary>
    object? Payload { get; }

    /// <summary>
    /// Request host
    /// </summary>
    string? Host { get; }

    /// <summary>
    /// Client IP address
    /// </summary>
    string? Ip { get; }

    /// <summary>
    /// Client user agent string
    /// </summary>
    string? UserAgent { get; }

    /// <summary>
    /// Request start time
    /// </summary>
    DateTime StartTime { get; }

    /// <summary>
    /// Original HTTP request path before processing
    /// </summary>
    string? OriginalPath { get; }

    /// <summary>
    /// Checks if HttpContext is available
    /// </summary>
    /// <returns>True if HttpContext is available, false otherwise</returns>
    bool HasContext();

    /// <summary>
    /// Gets the underlying HttpContext for advanced scenarios
    /// </summary>
    /// <returns>Current HttpContext or null if not available</returns>
    HttpContext? GetContext();
}
