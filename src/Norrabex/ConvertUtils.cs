/*
 * Reads loosely typed values, such as those kept in HttpContext.Items, as a given type, with a
 * default when the value is missing or of another kind.
 */
namespace Norrabex;

internal static class ConvertUtils
{
    internal static DateTime GetDateTime(object? value, DateTime defaultValue = default)
    {
        return value is DateTime date ? date : defaultValue;
    }

    internal static string GetString(object? value, string defaultValue)
    {
        return value?.ToString() ?? defaultValue;
    }
}
