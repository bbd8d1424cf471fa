// Stand-in for the Google Geocoding API (geocode/json), which cannot be reached here. It answers
// from the small gazetteer in gazetteer.json: the words of "address" find entries, "latlng" finds
// the nearest one; no key gives REQUEST_DENIED and nothing found ZERO_RESULTS.
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace FENVOZO.Stubs;

public class GeocodingApiHandler : HttpMessageHandler
{
    private static readonly Lazy<JArray> Gazetteer = new(() =>
        JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gazetteer.json"))));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri?.AbsolutePath.EndsWith("/geocode/json") != true)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
        }

        var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
        var answer = new JObject();
        if (string.IsNullOrEmpty(query["key"]))
        {
            answer["status"] = "REQUEST_DENIED";
            answer["error_message"] = "You must use an API key to authenticate each request.";
            answer["results"] = new JArray();
        }
        else
        {
            var results = new JArray(Find(query["address"], query["latlng"]).Select(x => x.DeepClone()));
            answer["status"] = results.Count > 0 ? "OK" : "ZERO_RESULTS";
            answer["results"] = results;
        }

        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(answer.ToString(), Encoding.UTF8, "application/json"),
        });
    }

    private static IEnumerable<JToken> Find(string? address, string? latLng)
    {
        if (!string.IsNullOrWhiteSpace(address))
        {
            var words = Words(address);
            return Gazetteer.Value.Where(entry =>
            {
                var entryWords = Words(entry["formatted_address"] + " " +
                    string.Join(" ", entry["address_components"]!.Select(x => x["long_name"] + " " + x["short_name"])));
                return words.All(entryWords.Contains);
            });
        }

        var parts = latLng?.Split(',');
        if (parts?.Length == 2 &&
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
        {
            // A reverse lookup gives only the single nearest entry, while the Google API returns
            // several results for one point, from street level up to country.
            return Gazetteer.Value
                .OrderBy(x => Distance(lat, lng, (double)x["geometry"]!["location"]!["lat"]!, (double)x["geometry"]!["location"]!["lng"]!))
                .Take(1);
        }

        // With neither an address nor a readable latlng, this stub answers ZERO_RESULTS, where the
        // Google API answers INVALID_REQUEST.
        return [];
    }

    private static HashSet<string> Words(string text) =>
        text.Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.ToLowerInvariant())
            .ToHashSet();

    /// <summary>
    /// Great-circle distance in kilometres.
    /// </summary>
    private static double Distance(double lat1, double lng1, double lat2, double lng2)
    {
        double Rad(double x) => x * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) +
                Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lng2 - lng1) / 2), 2);
        return 6371 * 2 * Math.Asin(Math.Sqrt(a));
    }
}
