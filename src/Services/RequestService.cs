using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#nullable enable

namespace FENVOZO.Services;

/// <summary>
/// Runs an ApiRequest on a typed HttpClient: Params go into the query by their JsonProperty names,
/// nulls left out, and the JSON answer is read into T.
/// </summary>
public class RequestService(HttpClient httpClient) : IRequestService
{
    public async Task<T> Run<T>(ApiRequest request)
    {
        var query = request.Params == null
            ? []
            : JObject.FromObject(request.Params).Properties()
                .Where(x => x.Value.Type != JTokenType.Null)
                .ToDictionary(x => x.Name, x => (string?)x.Value);

        using var message = new HttpRequestMessage(new HttpMethod(request.Method), QueryHelpers.AddQueryString(request.Url, query));
        using var response = await httpClient.SendAsync(message);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync())!;
    }
}
