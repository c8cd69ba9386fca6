/*
 * Tracks a crafting project's progress per material and derives bindable status values from it.
 * MaterialProgressDto turns the gathered amount into an estimated post-refine amount. From that
 * estimate it computes the remaining amount, percent, completion flag and status icon, and raises
 * change notifications for all of them whenever Gathered is set. CraftProjectDto subscribes to
 * every material in its current list and re-raises its own aggregate properties (overall percent,
 * readiness, status label) when any of them changes. The two response classes only wrap JSON
 * payloads.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace DallaDex.Core.Models;

public class MaterialProgressDto : INotifyPropertyChanged
{
    private double _gathered;

    [JsonPropertyName("materialName")] public string MaterialName { get; set; } = "";

    [JsonPropertyName("required")] public double Required { get; set; }

    [JsonPropertyName("unit")] public string? Unit { get; set; }

    /// <summary>
    /// Any Unit other than "qty", including null, is labelled "SCU".
    /// </summary>
    [JsonIgnore] public string UnitLabel => Unit == "qty" ? "qty" : "SCU";

    [JsonPropertyName("gathered")]
    public double Gathered
    {
        get => _gathered;
        set
        {
            // Negative input is clamped to 0. Every computed property below derives from Gathered,
            // so each one is announced here for bound views to refresh.
            _gathered = Math.Max(0, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gathered)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EstAfterRefine)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remaining)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PercentComplete)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsComplete)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusIcon)));
        }
    }

    /// <summary>
    /// A Required of 0 or less marks the amount as unknown. Remaining and PercentComplete are then
    /// 0, IsComplete is false and StatusIcon is "?".
    /// </summary>
    [JsonIgnore] public bool IsUnknownQuantity => Required <= 0;

    [JsonIgnore] public bool IsQtyBased => Unit == "qty";

    [JsonIgnore] public double RefineYield => 0.5;

    /// <summary>
    /// Quantity-based materials count as gathered. SCU amounts are halved by RefineYield and
    /// rounded to three decimals.
    /// </summary>
    [JsonIgnore] public double EstAfterRefine => IsQtyBased ? Gathered : Math.Round(Gathered * RefineYield, 3);

    [JsonIgnore]
    public double Remaining
        => IsUnknownQuantity ? 0 : Math.Round(Math.Max(0, Required - EstAfterRefine), 3);

    /// <summary>
    /// Example with SCU: Required 4 and Gathered 2 give an estimate of 1, so Remaining is 3 and the
    /// icon is "25%". Gathered 10 gives an estimate of 5, so the percent is capped at 100,
    /// Remaining is 0 and the icon is "✔".
    /// </summary>
    [JsonIgnore]
    public double PercentComplete
        => IsUnknownQuantity ? 0 : Math.Min(100.0, EstAfterRefine / Required * 100.0);

    [JsonIgnore] public bool IsComplete => !IsUnknownQuantity && EstAfterRefine >= Required;

    [JsonIgnore] public string StatusIcon => IsUnknownQuantity ? "?" : IsComplete ? "✔" : $"{PercentComplete:F0}%";

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class CraftProjectDto : INotifyPropertyChanged
{
    [JsonPropertyName("_id")] public string Id { get; set; } = "";

    [JsonPropertyName("userId")] public string UserId { get; set; } = "";

    [JsonPropertyName("blueprintId")] public string BlueprintId { get; set; } = "";

    [JsonPropertyName("blueprintTitle")] public string BlueprintTitle { get; set; } = "";

    [JsonPropertyName("status")] public string Status { get; set; } = "gathering";

    private List<MaterialProgressDto> _materialProgress = new();

    [JsonPropertyName("materialProgress")]
    public List<MaterialProgressDto> MaterialProgress
    {
        get => _materialProgress;
        set
        {
            // Handlers are detached from the old items first, so a replaced list no longer drives
            // this project's notifications. A null value becomes an empty list.
            foreach (var m in _materialProgress) m.PropertyChanged -= OnMaterialChanged;
            _materialProgress = value ?? new();
            foreach (var m in _materialProgress) m.PropertyChanged += OnMaterialChanged;
        }
    }

    [JsonPropertyName("notes")] public string? Notes { get; set; }

    [JsonPropertyName("createdAt")] public string? CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; set; }

    private bool _isSelected;

    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    /// <summary>
    /// Any property change on any subscribed material re-raises all three aggregates, whatever
    /// property changed.
    /// </summary>
    private void OnMaterialChanged(object? sender, PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverallPercent)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsReady)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusLabel)));
    }

    [JsonIgnore]
    public double OverallPercent
    {
        get
        {
            // Unknown-quantity materials are excluded from the average. For example, 100% and 50%
            // plus one unknown give 75. With no trackable material the result is 0.
            var trackable = MaterialProgress.Where(m => !m.IsUnknownQuantity).ToList();
            return trackable.Count > 0 ? trackable.Average(m => m.PercentComplete) : 0;
        }
    }

    [JsonIgnore]
    public bool IsReady => MaterialProgress.Where(m => !m.IsUnknownQuantity).All(m => m.IsComplete);

    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        "gathering" => "Gathering",
        "ready" => "Ready to Craft",
        "complete" => "Complete",
        _ => Status
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class CraftProjectsResponse
{
    [JsonPropertyName("projects")] public List<CraftProjectDto> Projects { get; set; } = new();
}

public class CreateProjectResponse
{
    [JsonPropertyName("projectId")] public string? ProjectId { get; set; }
}
