/*
 * Records one mining scan for a history list. FromResult copies the relevant fields from a
 * MiningScanResult and picks a fallback material label. The JsonIgnore properties format those
 * fields for display and are not serialized.
 */
using System.Text.Json.Serialization;

namespace DallaDex.Core.Models;

public class ScanHistoryEntry
{
    /// <summary>
    /// Defaults to local time when the entry is created. TimeDisplay shows it in 24-hour format.
    /// </summary>
    public DateTime ScannedAt { get; set; } = DateTime.Now;
    public int? RsValue { get; set; }
    public string MaterialName { get; set; } = "";
    public string Confidence { get; set; } = "";
    public int RockCount { get; set; }
    public string? Distance { get; set; }
    public string? Compass { get; set; }
    public string? MiningMethod { get; set; }

    [JsonIgnore]
    public string TimeDisplay => ScannedAt.ToString("HH:mm:ss");

    /// <summary>
    /// Shows "-" when there is no value, with digits grouped in the current culture.
    /// </summary>
    [JsonIgnore]
    public string RsDisplay => RsValue?.ToString("N0") ?? "-";

    /// <summary>
    /// Empty for zero or one rock, so a prefix appears only for clusters, such as "3x".
    /// </summary>
    [JsonIgnore]
    public string RockCountDisplay => RockCount > 1 ? $"{RockCount}x" : "";

    [JsonIgnore]
    public string DistanceDisplay => Distance ?? "";

    [JsonIgnore]
    public string CompassDisplay => Compass ?? "";

    /// <summary>
    /// The three known confidence levels get their own colours. Any other value, including the
    /// empty default, gets the fallback colour.
    /// </summary>
    [JsonIgnore]
    public string ConfidenceColor => Confidence switch
    {
        "high" => "#4ADE80",
        "likely" => "#F59E0B",
        "possible" => "#FB923C",
        _ => "#8B95A8"
    };

    /// <summary>
    /// A matched material name wins. Without one, the label comes from the mining method, and any
    /// method other than "hand" or "roc", including null, gives "Unknown".
    /// </summary>
    public static ScanHistoryEntry FromResult(MiningScanResult result)
    {
        var material = result.Match?.Name ?? (result.MiningMethod switch
        {
            "hand" => "FPS Mineable",
            "roc" => "ROC Mineable",
            _ => "Unknown"
        });

        return new ScanHistoryEntry
        {
            RsValue = result.RsValue,
            MaterialName = material,
            Confidence = result.Confidence,
            RockCount = result.RockCount,
            Distance = result.Distance,
            Compass = result.Compass,
            MiningMethod = result.MiningMethod
        };
    }
}
