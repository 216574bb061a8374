/*
 * Represents a byte array or stream in logs only by its length and the fixed text "<binary>". A
 * stream that cannot seek has no length to report, so its Length is null.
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
        Length = stream.CanSeek ? stream.Length : null;
    }

    public string Content { get; } = "<binary>";
    public long? Length { get; }
}
