/*
 * A response body with an application code and a message. The result filter prefixes its code
 * with the service and feature codes.
 */
namespace Norrabex.Models;

public class MessageResponse
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
