#nullable enable

namespace FENVOZO.Models;

/// <summary>
/// An outgoing call: Params go into the query by their JsonProperty names.
/// </summary>
public class ApiRequest(string url)
{
    public string Url { get; } = url;

    public string Method { get; set; } = "GET";

    public object? Params { get; set; }
}
