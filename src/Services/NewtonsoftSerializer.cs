/*
 * Implements ISerializer with Json.NET, turning a null input into null or default(T).
 * ContextService uses it for session values.
 */
using FENVOZO.Interfaces;
using Newtonsoft.Json;

namespace FENVOZO.Services;

public class NewtonsoftSerializer : ISerializer
{
    public string ToString(object value)
    {
        return value == null ? null : JsonConvert.SerializeObject(value);
    }

    public object FromString(string value, Type type)
    {
        return value == null ? null : JsonConvert.DeserializeObject(value, type);
    }

    public T FromString<T>(string value)
    {
        // A null string gives default(T): 0 for int, null for int?.
        return value == null ? default : JsonConvert.DeserializeObject<T>(value);
    }
}
