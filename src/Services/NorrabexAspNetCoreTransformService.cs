/*
 * Prefixes the code of error, validation and message responses with the configured service code.
 * When the endpoint carries a feature code attribute, that feature code is added after the service
 * code. The service code is read once at construction, and each overload changes the response it
 * is given and returns that same object. For example, service code AB, feature code 01 and
 * response code 500 give AB01500; without the attribute the result is AB500.
 */
using System.Linq;
using System.Threading.Tasks;

using Norrabex.Models;
using Norrabex.Serilog.Attributes;
using Norrabex.Serilog.Services.Abstractions;

using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;

namespace Norrabex.Serilog.Services;

internal class NorrabexAspNetCoreTransformService : IAspNetCoreTransformService {

    private readonly string _serviceCode;

    public NorrabexAspNetCoreTransformService(IConfiguration configuration) {
        // A missing or null setting becomes an empty prefix, so codes change only by any feature
        // code.
        _serviceCode = configuration.GetValue<string>("service_code", string.Empty) ?? string.Empty;
    }

    public async Task<ErrorResponse> TransformAsync(FilterContext context, ErrorResponse response) {
        // Nothing is actually awaited, so the method completes synchronously behind the async
        // signature.
        await Task.CompletedTask;
        // Only the first feature code attribute in the endpoint metadata is used.
        var featureCode = context.ActionDescriptor.EndpointMetadata.FirstOrDefault(meta => meta is FeatureCodeAttribute) as FeatureCodeAttribute;
        if (featureCode is not null) {
            response.Code = _serviceCode + featureCode.Code + response.Code;
            return response;
        }
        response.Code = _serviceCode + response.Code;
        return response;
    }

    public async Task<ValidationResponse> TransformAsync(FilterContext context, ValidationResponse response) {
        await Task.CompletedTask;
        var featureCode = context.ActionDescriptor.EndpointMetadata.FirstOrDefault(meta => meta is FeatureCodeAttribute) as FeatureCodeAttribute;
        if (featureCode is not null) {
            response.Code = _serviceCode + featureCode.Code + response.Code;
            return response;
        }
        response.Code = _serviceCode + response.Code;
        return response;
    }

    public async Task<MessageResponse> TransformAsync(FilterContext context, MessageResponse response) {
        await Task.CompletedTask;
        var featureCode = context.ActionDescriptor.EndpointMetadata.FirstOrDefault(meta => meta is FeatureCodeAttribute) as FeatureCodeAttribute;
        if (featureCode is not null) {
            response.Code = _serviceCode + featureCode.Code + response.Code;
            return response;
        }
        response.Code = _serviceCode + response.Code;
        return response;
    }
}
