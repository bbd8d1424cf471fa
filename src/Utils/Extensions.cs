using FENVOZO.Models;

namespace FENVOZO.Utils;

public static class Extensions
{
    /// <summary>
    /// The member's name, which binds back to the enum.
    /// </summary>
    public static string GetEnumName(this Enum value)
    {
        return Enum.GetName(value.GetType(), value) ?? value.ToString();
    }

    /// <summary>
    /// The names of the set flags joined by separator; a value with none set gives its own name.
    /// </summary>
    public static string GetFlagsName(this Enum value, string separator)
    {
        var names = Enum.GetValues(value.GetType()).Cast<Enum>()
            .Where(x => Convert.ToInt64(x) != 0 && value.HasFlag(x))
            .Select(x => x.GetEnumName())
            .ToList();
        return names.Count > 0 ? string.Join(separator, names) : value.GetEnumName();
    }

    /// <summary>
    /// One URL per size and type, sizes first: "/a.jpg" with size 200 and WebP gives "/a_200.webp";
    /// size 0 keeps the original size and Original keeps the extension.
    /// </summary>
    public static string[] ImageTemplates(this string url, int[] sizes, params ImageTypes[] types)
    {
        var extension = Path.GetExtension(url);
        var name = url[..^extension.Length];
        return sizes.SelectMany(size => types.Select(type =>
            (size > 0 ? $"{name}_{size}" : name) + type switch
            {
                ImageTypes.AVIF => ".avif",
                ImageTypes.WebP => ".webp",
                _ => extension,
            })).ToArray();
    }
}
