using Microsoft.AspNetCore.StaticFiles;

namespace FENVOZO.Interfaces;

public interface IImageService
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// The MIME type by the file extension, such as image/avif for ".avif".
    /// </summary>
    static string MimeType(string url)
    {
        var path = url.Split('?', '#')[0];
        return ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";
    }
}
