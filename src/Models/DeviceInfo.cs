using System.Net.Http.Headers;

#nullable enable

namespace FENVOZO.Models;

/// <summary>
/// The client read from a user agent such as "App/1.2 (iOS 17)": the product gives the app
/// version, the first word of the comment the platform.
/// </summary>
public class DeviceInfo
{
    public PlatformTypes Platform { get; set; }

    public Version? ParsedAppVersion { get; set; }

    public static DeviceInfo Create(List<ProductInfoHeaderValue> values)
    {
        var info = new DeviceInfo();
        var product = values.FirstOrDefault(x => x.Product != null)?.Product;
        if (Version.TryParse(product?.Version, out var version))
        {
            info.ParsedAppVersion = version;
        }

        var comment = values.FirstOrDefault(x => x.Comment != null)?.Comment?.Trim('(', ')');
        var platform = comment?.Split(' ', ';').FirstOrDefault();
        if (Enum.TryParse<PlatformTypes>(platform, true, out var type) && Enum.IsDefined(type))
        {
            info.Platform = type;
        }

        return info;
    }
}
