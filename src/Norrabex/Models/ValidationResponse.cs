/*
 * A response body that reports invalid input with an application code and a message.
 */
namespace Norrabex.Models;

public class ValidationResponse : ErrorResponse
{
}
