/*
 * Each overload takes the filter context and one kind of response and asynchronously returns the
 * response to send, so error, validation and message responses are shaped separately.
 */
using Norrabex.Models;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Norrabex.Serilog.Services.Abstractions;

/// <summary>
/// Interface for transforming API responses within a filter context
/// </summary>
public interface IAspNetCoreTransformService
{
    Task<ErrorResponse> TransformAsync(FilterContext context, ErrorResponse response);
    
    Task<ValidationResponse> TransformAsync(FilterContext context, ValidationResponse response);
    
    Task<MessageResponse> TransformAsync(FilterContext context, MessageResponse response);
}
