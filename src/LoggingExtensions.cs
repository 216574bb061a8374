/*
 * Exposes the logging setup as a chainable builder extension that delegates to the internal
 * utility.
 */
using Norrabex.Serilog;

using Microsoft.AspNetCore.Builder;

namespace Norrabex.Serilog;

public static class LoggingExtensions {
    public static WebApplicationBuilder ConfigureSerilog(this WebApplicationBuilder builder) {
        return LoggingUtils.ConfigureSerilog(builder);
    }
}
