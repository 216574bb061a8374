/*
 * A response body that reports a failure with an application code and a message.
 */
namespace Norrabex.Models;

public class ErrorResponse : MessageResponse
{
}
