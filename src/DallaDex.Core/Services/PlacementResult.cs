namespace DallaDex.Core.Services;

using DallaDex.Core.Models;

/// <summary>
/// Outcome of a cargo container placement check, with an optional reason when denied.
/// </summary>
public readonly struct PlacementResult
{
    /// <summary>
    /// Reason is null exactly when allowed. A default(PlacementResult) is denied with no reason.
    /// </summary>
    public bool IsAllowed { get; }
    public string? Reason { get; }

    private PlacementResult(bool ok, string? reason) { IsAllowed = ok; Reason = reason; }

    public static PlacementResult Allowed() => new(true, null);
    public static PlacementResult Denied(string reason) => new(false, reason);
}
