/*
 * A trade run moves through TradeStep from Buy to Complete; TradeHistoryEntry records a finished
 * run, and NoteItem is a free-text note.
 */
namespace DallaDex.Core.Models;

/// <summary>
/// The order of the values is the order of a run: buy, travel, sell, then complete.
/// </summary>
public enum TradeStep { Buy, Travel, Sell, Complete }

public class TradeRouteEntry
{
    public string CommodityName { get; set; } = "";
    public string BuyTerminal { get; set; } = "";
    public string SellTerminal { get; set; } = "";
    public string? SellPlanet { get; set; }
    public int Amount { get; set; }
    public double BuyPrice { get; set; }
    public double SellPrice { get; set; }
    public TradeStep CurrentStep { get; set; }

    /// <summary>
    /// For example, "Ore ×10: A → B (Travel)".
    /// </summary>
    public override string ToString() => $"{CommodityName} ×{Amount}: {BuyTerminal} → {SellTerminal} ({CurrentStep})";
}

public class TradeHistoryEntry
{
    /// <summary>
    /// A new instance gets a fresh id string; loading a saved entry replaces it with the stored
    /// one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime CompletedAt { get; set; }
    public string CommodityName { get; set; } = "";
    public int Amount { get; set; }
    public double Profit { get; set; }
}

public class NoteItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Text { get; set; } = "";
}
