/*
 * Catches any exception thrown by an MVC action and logs it at Error level through the request's
 * Serilog logger. It then replaces the failed result with an ObjectResult that carries a status
 * code and an error body. HandleException picks the status and body from the exception type, and
 * OnExceptionAsync installs the result and marks the exception handled.
 */
using Norrabex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Norrabex.Serilog.Filters;

internal sealed class SerilogExceptionFilter : IAsyncExceptionFilter
{
    public async Task OnExceptionAsync(ExceptionContext context)
    {
        await Task.CompletedTask;

        context.Result = HandleException(context, context.Exception);
        // Without this flag, the framework would keep propagating the exception and ignore the
        // Result set above.
        context.ExceptionHandled = true;
    }

    private static ObjectResult HandleException(ActionContext context, Exception exception)
    {
        context.HttpContext.RequestServices
            .GetRequiredService<ILogger>()
            .ForContext<SerilogExceptionFilter>()
            .Error(exception, "[HTTP] Exception with message {Message}", exception.Message);

        // The first matching arm wins, so a type that derives from another listed type must come
        // before it. Anything unmatched becomes a 500 with code S999.
        return exception switch
        {
            ValidateException e => Create(400, e.ToValidationResponse()),
            CaughtException e => Create(400, e.ToErrorResponse()),
            UncaughtException e => Create(500, e.ToErrorResponse()),
            FileNotFoundException => Create(404, new ErrorResponse
            {
                Code = "S998",
                Message = "The specified content could not be found."
            }),
            _ => Create(500, new ErrorResponse
            {
                Code = "S999",
                Message = "An unexpected error occurred. Please try again later."
            })
        };
    }

    private static ObjectResult Create(int status, object value)
    {
        return new ObjectResult(value) { StatusCode = status };
    }
}
