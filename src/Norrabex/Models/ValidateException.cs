/*
 * A failure of input validation with an application code; the exception filter answers it with
 * status 400 and its ValidationResponse.
 */
namespace Norrabex.Models;

public class ValidateException : CaughtException
{
    public ValidateException(string code, string message) : base(code, message)
    {
    }

    public ValidationResponse ToValidationResponse()
    {
        return new ValidationResponse { Code = Code, Message = Message };
    }
}
