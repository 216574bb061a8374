/*
 * Supplies a single log output template string through GetTemplate.
 */
namespace Norrabex.Serilog.Services.Abstractions;

public interface ISerilogTemplateService
{
    string GetTemplate();
}
