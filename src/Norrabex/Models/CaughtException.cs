/*
 * An expected failure that a service throws with an application code; the exception filter
 * answers it with status 400 and its ErrorResponse.
 */
namespace Norrabex.Models;

public class CaughtException : Exception
{
    public CaughtException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }

    public ErrorResponse ToErrorResponse()
    {
        return new ErrorResponse { Code = Code, Message = Message };
    }
}
