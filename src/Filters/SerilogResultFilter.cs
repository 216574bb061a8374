/*
 * Always-run result filter that rewrites error-like results and then writes one RESPONSE log entry
 * per request. Before the result executes, it passes ValidationResponse, ErrorResponse,
 * MessageResponse and ProblemDetails bodies through IAspNetCoreTransformService. After execution
 * it reads the final status, content type and length from the HTTP response. It computes the
 * duration from the RequestStartTime item that SerilogExecutionFilter stored. Endpoints marked
 * NotLogged or hidden from the API explorer are not logged.
 */
using Norrabex.Models;
using Norrabex.Serilog.Attributes;
using Norrabex.Serilog.Services.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace Norrabex.Serilog.Filters;

internal sealed class SerilogResultFilter : IAsyncAlwaysRunResultFilter
{
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // Reads the start time that SerilogExecutionFilter stored before the action ran. When the
        // action never ran, as when model validation rejects the request, the start is now.
        context.HttpContext.Items.TryAdd("RequestStartTime", DateTime.Now);
        var start = ConvertUtils.GetDateTime(context.HttpContext.Items["RequestStartTime"]);

        // Handle response before calling the next delegate
        context.Result = await HandleResponseAsync(context, context.Result);

        // Start calling the next delegate
        var executed = await next();
        // Reads the result after next(), so the logged payload is the transformed value rather
        // than the action's original one.
        var (appCode, response) = GetResponse(executed.Result);

        var stop = DateTime.Now;
        var time = GetElapsedMilliseconds(start, stop);
        // Takes the status from the HTTP response, not the result object, so it reflects what was
        // actually written.
        var statusCode = executed.HttpContext.Response.StatusCode;
        if (!CheckLogDisabled(executed))
        {
            var logger = context.HttpContext.RequestServices
                .GetRequiredService<ILogger>().ForContext<SerilogResultFilter>();
            // Properties pushed onto the ambient LogContext are attached to events written later
            // on this async flow, including the entry below.
            LogContext.PushProperty("LogType", "RESPONSE");
            LogContext.PushProperty("ResponsePayload", response, true);
            LogContext.PushProperty("ResponseStatusCode", statusCode);
            LogContext.PushProperty("ResponseDuration", time);
            LogContext.PushProperty("ResponseContentType", executed.HttpContext.Response.ContentType);
            LogContext.PushProperty("ResponseContentLength", executed.HttpContext.Response.ContentLength ?? 0L);
            LogContext.PushProperty("ResponseAppCode", appCode);
            // Any status of 400 or above is logged as Error: a 404 becomes Error, while a 302
            // stays Information.
            var level = statusCode >= 400 ? LogEventLevel.Error : LogEventLevel.Information;
            logger.Write(level, "[HTTP] {LogType} with status {ResponseStatusCode} in duration {ResponseDuration:0.0000} ms",
                "response", statusCode, time);
        }
    }

    private static bool CheckLogDisabled(ActionContext context)
    {
        // A NotLoggedAttribute anywhere in the endpoint metadata (on the action or its controller)
        // turns logging off. So does ApiExplorerSettings with IgnoreApi = true.
        if (context.ActionDescriptor.EndpointMetadata.Any(meta => meta is NotLoggedAttribute))
            return true;
        var info = context.ActionDescriptor.EndpointMetadata.OfType<ApiExplorerSettingsAttribute>().FirstOrDefault();

        return info is { IgnoreApi: true };
    }

    /// <summary>
    /// Both ends come from local DateTime.Now: a start of 10:00:00.000 and a stop of 10:00:00.125
    /// give 125.0.
    /// </summary>
    private static double GetElapsedMilliseconds(DateTime start, DateTime end)
    {
        return (end - start).TotalMilliseconds;
    }

    private static ObjectResult Create(int status, object value)
    {
        return new ObjectResult(value) { StatusCode = status };
    }

    /// <summary>
    /// Results that are not ObjectResult (files, redirects, bare status codes) pass through
    /// untouched. Each recognised body keeps its original status; when none was set, an error body
    /// gets 400 and a MessageResponse 200.
    /// </summary>
    private static async Task<IActionResult> HandleResponseAsync(FilterContext context, IActionResult result)
    {
        if (result is not ObjectResult objectResult)
            return result;

        var transform = context.HttpContext.RequestServices.GetRequiredService<IAspNetCoreTransformService>();

        IActionResult res;
        switch (objectResult.Value)
        {
            case ValidationResponse validation:
            {
                var code = objectResult.StatusCode ?? 400;
                var value = await transform.TransformAsync(context, validation);
                res = Create(code, value);
                break;
            }
            case ErrorResponse error:
            {
                var code = objectResult.StatusCode ?? 400;
                var value = await transform.TransformAsync(context, error);
                res = Create(code, value);
                break;
            }
            case MessageResponse response:
            {
                var code = objectResult.StatusCode ?? 200;
                var value = await transform.TransformAsync(context, response);
                res = Create(code, value);
                break;
            }
            // ProblemDetails becomes an ErrorResponse whose Code is the status as text and whose
            // Message is Title, else Detail, else empty. For example, status 404 with Title "Not
            // Found" gives Code "404" and Message "Not Found".
            case ProblemDetails details:
            {
                var code = objectResult.StatusCode ?? 400;
                var value = await transform.TransformAsync(context, new ErrorResponse
                {
                    Code = $"{code}",
                    Message = details.Title ?? details.Detail ?? string.Empty
                });
                res = Create(code, value);
                break;
            }
            default:
                res = result;
                break;
        }

        return res;
    }

    /// <summary>
    /// Returns an application code only for MessageResponse bodies. A result that is not an
    /// ObjectResult is logged as the text "&lt;binary&gt;".
    /// </summary>
    private static (string code, object response) GetResponse(IActionResult? result)
    {
        if (result is not ObjectResult objectResult)
            return (string.Empty, "<binary>");

        if (objectResult.Value is MessageResponse response)
            return (response.Code, response);

        return (string.Empty, objectResult.Value!);
    }
}
