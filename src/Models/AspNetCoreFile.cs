/*
 * Captures the metadata of an uploaded IFormFile (content type, disposition, size, form field name
 * and file name) so it can be logged without reading the file's content.
 */
using Microsoft.AspNetCore.Http;

namespace Norrabex.Serilog.Models;

internal class AspNetCoreFile
{
    public AspNetCoreFile(IFormFile file)
    {
        ContentType = file.ContentType;
        ContentDisposition = file.ContentDisposition;
        Length = file.Length;
        Name = file.Name;
        FileName = file.FileName;
    }

    public string ContentType { get; }
    public string ContentDisposition { get; }
    public long Length { get; }
    public string Name { get; }
    public string FileName { get; }
}
