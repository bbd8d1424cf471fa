/*
 * Newtonsoft.Json model for a geocoding reply: each result holds its address parts, a formatted
 * address, a geometry with a point, a place id and type tags. JsonProperty maps the snake_case
 * keys, and the other properties match by name.
 */
using Newtonsoft.Json;

#nullable enable

namespace FENVOZO.Api;

public class GeocodingResult
{
    /// <summary>
    /// These arrays start empty, so a reply that lacks the key leaves them non-null.
    /// </summary>
    [JsonProperty("address_components")] public AddressComponent[] AddressComponents { get; set; } = [];
    [JsonProperty("formatted_address")] public string? FormattedAddress { get; set; }
    public Geometry? Geometry { get; set; }
    [JsonProperty("place_id")] public string? PlaceId { get; set; }
    public string[] Types { get; set; } = [];
}

public class AddressComponent
{
    [JsonProperty("long_name")] public string? LongName { get; set; }
    [JsonProperty("short_name")] public string? ShortName { get; set; }
    public string[] Types { get; set; } = [];
}

public class Geometry
{
    public Location? Location { get; set; }
    [JsonProperty("location_type")] public string? LocationType { get; set; }
}

public class Location
{
    public double Lat { get; set; }
    public double Lng { get; set; }
}
