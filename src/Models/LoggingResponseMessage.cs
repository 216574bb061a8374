/*
 * Pairs a response body with its HTTP status for logging. It copies the Code of MessageResponse,
 * ErrorResponse and ValidationResponse bodies into ResponseCode. The LogAsScalar(false) mark asks
 * for the object to be logged as one scalar.
 */
using Norrabex.Models;
using Norrabex.Serilog.Attributes;

namespace Norrabex.Serilog.Models;

[LogAsScalar(false)]
internal class LoggingResponseMessage
{
    public LoggingResponseMessage(int? status, object value)
    {
        StatusCode = status;
        Response = value;
        if (value is MessageResponse message)
            ResponseCode = message.Code;
        if (value is ErrorResponse error)
            ResponseCode = error.Code;
        if (value is ValidationResponse validation)
            ResponseCode = validation.Code;
    }

    public int? StatusCode { get; }
    public object Response { get; }
    public string ResponseCode { get; }
}
