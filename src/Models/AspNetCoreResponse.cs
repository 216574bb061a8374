/*
 * Copies an HttpResponseMessage for logging: the status as an int, the version, and the headers
 * without Authorization (matched in any casing). Multi-value headers are joined with commas, so
 * values a and b become "a,b".
 */
namespace Norrabex.Serilog.Models;

internal class AspNetCoreResponse
{
    public AspNetCoreResponse(HttpResponseMessage message)
    {
        StatusCode = (int) message.StatusCode;
        Headers = message.Headers
            .Where(x => !"authorization".Equals(x.Key, StringComparison.CurrentCultureIgnoreCase))
            .ToDictionary(x => x.Key, x => string.Join(",", x.Value.ToList()));
        Version = message.Version;
    }

    public int StatusCode { get; }
    public Dictionary<string, string> Headers { get; }
    public Version Version { get; }
}
