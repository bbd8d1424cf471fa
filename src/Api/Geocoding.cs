using FENVOZO.Interfaces;
using FENVOZO.Models;
using Newtonsoft.Json;

namespace FENVOZO.Api
{
    public class Geocoding
    {
        private const string ApiUrl = "https://maps.googleapis.com/maps/api/geocode/json";

        public string Status { get; set; }
        public GeocodingResult[] Results { get; set; } = Array.Empty<GeocodingResult>();

        /// <summary>
        /// Prefers results whose own type matches; if none do, it searches the components of every
        /// result.
        /// </summary>
        public string FindName(string type)
        {
            var matches = Results.Where(x => x.Types.Contains(type));
            if (!matches.Any())
            {
                matches = Results;
            }
            return matches
                .SelectMany(x => x.AddressComponents)
                .FirstOrDefault(x => x.Types.Contains(type))
                ?.LongName;
        }
        /// <summary>
        /// Any status other than "OK", including zero results, counts as failure.
        /// </summary>
        public bool Success => Status == "OK";

        public static async Task<Geocoding> Query(IRequestService requestService, GeocodingParams p)
        {
            var request = new ApiRequest(ApiUrl)
            {
                Method = "GET",
                Params = p,
            };
            return await requestService.Run<Geocoding>(request);
        }
    }

    public class GeocodingParams
    {
        /// <summary>
        /// The street address that you want to geocode, in the format used by the national postal service of the country concerned. Additional address elements such as business names and unit, suite or floor numbers should be avoided.
        /// </summary>
        [JsonProperty("address")]
        public string? Address { get; set; }
        /// <summary>
        /// Format: 37.40646,31.40608
        /// </summary>
        [JsonProperty("latlng")]
        public string? LatLng { get; set; }
        /// <summary>
        /// https://developers.google.com/maps/documentation/geocoding/get-api-key
        /// </summary>
        [JsonProperty("key")]
        public string? Key { get; set; }
        /// <summary>
        /// What language the geocoder should return the address information in. https://developers.google.com/maps/faq
        /// </summary>
        [JsonProperty("language")]
        public string Language { get; set; } = "ru";

        public GeocodingParams(string address, string? key = null)
        {
            Address = address;
            Key = key;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point, as in 37.40646,31.40608; a comma-decimal
        /// culture would break the pair.
        /// </summary>
        public GeocodingParams(double lat, double lng, string? key = null)
        {
            LatLng = lat.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                     lng.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Key = key;
        }
    }
}
