/*
 * Turns any value into JSON text, for the attributes that hash or encrypt a value that is not a
 * string.
 */
namespace Norrabex.Json;

public interface IJsonSerializer
{
    string Serialize(object? value);
}
