/*
 * Represents a byte array or stream in logs only by its length and the fixed text "<binary>".
 */
namespace Norrabex.Serilog.Models;

internal class AspNetCoreStream
{
    public AspNetCoreStream(byte[] buffer)
    {
        Length = buffer.Length;
    }

    public AspNetCoreStream(Stream stream)
    {
        Length = stream.Length;
    }

    public string Content { get; } = "<binary>";
    public long Length { get; }
}
