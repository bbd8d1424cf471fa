namespace FENVOZO.Interfaces;

/// <summary>
/// Text serializer; null in gives null out.
/// </summary>
public interface ISerializer
{
    string ToString(object value);

    object FromString(string value, Type type);

    T FromString<T>(string value);
}
