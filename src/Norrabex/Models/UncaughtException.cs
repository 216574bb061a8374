/*
 * An unexpected failure that a service throws with an application code; the exception filter
 * answers it with status 500 and its ErrorResponse.
 */
namespace Norrabex.Models;

public class UncaughtException : Exception
{
    public UncaughtException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }

    public ErrorResponse ToErrorResponse()
    {
        return new ErrorResponse { Code = Code, Message = Message };
    }
}
