/*
 * Runs before each action and stores three values in HttpContext.Items for the result filter and
 * the enrichers: the start time, the bound action arguments and the route template. Arguments
 * bound from services, custom or special sources are left out, so only client-supplied input is
 * kept.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Norrabex.Serilog.Filters;

internal sealed class SerilogExecutionFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var parameters = context.ActionDescriptor.Parameters.Where(CanHandleBinding).Select(x => x.Name).ToList();
        var payload = context.ActionArguments
            .Where(pair => parameters.Contains(pair.Key))
            .ToDictionary(x => x.Key, x => x.Value);

        context.HttpContext.Items["RequestStartTime"] = DateTime.Now;
        context.HttpContext.Items["RequestPayload"] = payload;
        context.HttpContext.Items["RequestOriginalPath"] =
            context.ActionDescriptor.AttributeRouteInfo?.Template ?? string.Empty;

        await next();
    }

    /// <summary>
    /// A parameter with no binding info or no binding source counts as client input and is kept.
    /// </summary>
    private static bool CanHandleBinding(ParameterDescriptor descriptor)
    {
        if (descriptor.BindingInfo?.BindingSource == null)
        {
            return true;
        }

        var source = descriptor.BindingInfo.BindingSource;

        return source != BindingSource.Services &&
               source != BindingSource.Custom &&
               source != BindingSource.Special;
    }
}
