/*
 * The IJsonSerializer that ConfigureSerilog registers: System.Text.Json with its default options.
 */
namespace Norrabex.Json;

internal class NorrabexJsonSerializer : IJsonSerializer
{
    public string Serialize(object? value)
    {
        return System.Text.Json.JsonSerializer.Serialize(value);
    }
}
