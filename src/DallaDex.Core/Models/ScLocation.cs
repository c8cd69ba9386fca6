/*
 * One known place in the game's star systems, with its parent chain and amenities. It is read from
 * the shipped locations.json and from the cache, and ToString gives the name for lists.
 */
using System.Text.Json.Serialization;

namespace DallaDex.Core.Models;

/// <summary>
/// One known place. The camelCase names let the cache LocationService writes and the shipped
/// locations.json be read back with default options.
/// </summary>
public class ScLocation
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("system")] public string System { get; set; } = "";
    /// <summary>
    /// Unlike CargoLocationDto, this has Type rather than NavIcon, and it adds Aliases.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("parent")] public string? Parent { get; set; }
    [JsonPropertyName("x")] public double? X { get; set; }
    [JsonPropertyName("y")] public double? Y { get; set; }
    [JsonPropertyName("parentChain")] public List<string>? ParentChain { get; set; }
    [JsonPropertyName("orbitId")] public int? OrbitId { get; set; }
    [JsonPropertyName("landingPads")] public List<string>? LandingPads { get; set; }
    [JsonPropertyName("hangars")] public List<string>? Hangars { get; set; }
    [JsonPropertyName("cargoFacilities")] public List<string>? CargoFacilities { get; set; }
    [JsonPropertyName("allAmenities")] public List<string>? AllAmenities { get; set; }
    /// <summary>
    /// Null when the JSON has no "aliases" key.
    /// </summary>
    [JsonPropertyName("aliases")] public List<string>? Aliases { get; set; }

    public override string ToString() => Name;
}
