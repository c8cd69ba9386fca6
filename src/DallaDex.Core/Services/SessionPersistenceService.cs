/*
 * Saves and loads five kinds of session data, each in its own JSON file under the user-data
 * folder. Every public method catches its own exceptions, so a failed save or delete does nothing
 * visible. A failed load returns null for trade routes, cargo contracts and placements, and an
 * empty list for history and notes. Trade routes are written through a private DTO rather than the
 * model itself. Cargo placements for all ships share one file keyed by ship, so saving or clearing
 * one ship rewrites the whole dictionary.
 */
using System.IO;
using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Persists session data (trade routes, cargo contracts, trade history, notes)
/// to local JSON files so it survives app restarts.
/// </summary>
public static class SessionPersistenceService
{
    private static readonly string TradeFile = AppPaths.UserDataFile("trade-session.json");
    private static readonly string CargoFile = AppPaths.UserDataFile("cargo-session.json");
    private static readonly string CargoPlacementsFile = AppPaths.UserDataFile("cargo-placements.json");
    private static readonly string TradeHistoryFile = AppPaths.UserDataFile("trade-history.json");
    private static readonly string NotesFile = AppPaths.UserDataFile("notes.json");

    /// <summary>
    /// This only adds indentation on write. Reading parses the same whether or not these options
    /// are passed, so loads that omit them behave the same as those that pass them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // ── Trade Routes ──

    public static void SaveTradeRoutes(IEnumerable<TradeRouteEntry> routes)
    {
        // Any exception from mapping or writing is swallowed, so the caller cannot tell whether
        // the save happened.
        try
        {
            // Save as lightweight DTOs (skip computed properties to avoid DateTime crash)
            var data = routes.Select(r => new TradeRouteData
            {
                CommodityName = r.CommodityName,
                BuyTerminal = r.BuyTerminal,
                SellTerminal = r.SellTerminal,
                SellPlanet = r.SellPlanet,
                Amount = r.Amount,
                BuyPrice = r.BuyPrice,
                SellPrice = r.SellPrice,
                CurrentStep = (int)r.CurrentStep
            }).ToList();
            File.WriteAllText(TradeFile, JsonSerializer.Serialize(data, JsonOptions));
        }
        catch { /* non-critical */ }
    }

    public static List<TradeRouteEntry>? LoadTradeRoutes()
    {
        try
        {
            // Null stands for several cases here: a missing file, an empty list, a JSON literal
            // null, or any read or parse error.
            if (!File.Exists(TradeFile)) return null;
            var json = File.ReadAllText(TradeFile);
            var data = JsonSerializer.Deserialize<List<TradeRouteData>>(json);
            if (data == null || data.Count == 0) return null;
            // The stored integer is cast back to TradeStep without a range check, so a number
            // outside the enum's members still loads as an unnamed TradeStep value.
            return data.Select(d => new TradeRouteEntry
            {
                CommodityName = d.CommodityName,
                BuyTerminal = d.BuyTerminal,
                SellTerminal = d.SellTerminal,
                SellPlanet = d.SellPlanet,
                Amount = d.Amount,
                BuyPrice = d.BuyPrice,
                SellPrice = d.SellPrice,
                CurrentStep = (TradeStep)d.CurrentStep
            }).ToList();
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing file is a no-op rather than an error.
    /// </summary>
    public static void ClearTradeRoutes()
    {
        try { if (File.Exists(TradeFile)) File.Delete(TradeFile); }
        catch { /* non-critical */ }
    }

    // Lightweight DTO — excludes computed DateTime properties that crash JSON serialization
    private class TradeRouteData
    {
        public string CommodityName { get; set; } = "";
        public string BuyTerminal { get; set; } = "";
        public string SellTerminal { get; set; } = "";
        public string? SellPlanet { get; set; }
        public int Amount { get; set; }
        public double BuyPrice { get; set; }
        public double SellPrice { get; set; }
        /// <summary>
        /// The step is stored as the enum's integer value, so renumbering TradeStep members changes
        /// what existing files load as.
        /// </summary>
        public int CurrentStep { get; set; }
    }

    // ── Cargo Contracts ──

    public static void SaveCargoContracts(IEnumerable<CargoContract> contracts)
    {
        try
        {
            // The input is materialized once so the logged count matches the list that is
            // serialized, without enumerating the source twice.
            var list = contracts.ToList();
            // Unlike the other saves, this one records both success and failure in a diagnostic
            // log.
            AppPaths.SafeDiagnosticLog("cargo-save-diag.log", $"SaveCargoContracts called with {list.Count} contracts, path={CargoFile}");
            File.WriteAllText(CargoFile, JsonSerializer.Serialize(list, JsonOptions));
            AppPaths.SafeDiagnosticLog("cargo-save-diag.log", "Save SUCCESS — file written");
        }
        catch (Exception ex) { AppPaths.SafeDiagnosticLog("cargo-save-diag.log", $"Save FAILED: {ex.GetType().FullName}: {ex.Message} | {ex.StackTrace}"); }
    }

    public static List<CargoContract>? LoadCargoContracts()
    {
        try
        {
            if (!File.Exists(CargoFile)) return null;
            var json = File.ReadAllText(CargoFile);
            var contracts = JsonSerializer.Deserialize<List<CargoContract>>(json);
            // A null result or an empty list both come back as null, so callers only need to
            // handle a non-empty list.
            return contracts is { Count: > 0 } ? contracts : null;
        }
        catch { return null; }
    }

    public static void ClearCargoContracts()
    {
        try { if (File.Exists(CargoFile)) File.Delete(CargoFile); }
        catch { /* non-critical */ }
    }

    // ── Cargo Box Placements ──

    public static void SaveCargoPlacements(string shipKey, IEnumerable<CargoBoxPlacement> placements)
    {
        try
        {
            // If the existing file cannot be read or parsed, this throws and the catch skips the
            // write, so other ships' placements are not overwritten.
            var all = LoadAllCargoPlacements();
            // This replaces any earlier list for the ship. An empty sequence stores an empty list
            // for that key rather than removing it.
            all[shipKey] = placements.ToList();
            File.WriteAllText(CargoPlacementsFile, JsonSerializer.Serialize(all, JsonOptions));
        }
        catch { /* non-critical */ }
    }

    public static List<CargoBoxPlacement>? LoadCargoPlacements(string shipKey)
    {
        try
        {
            var all = LoadAllCargoPlacements();
            return all.TryGetValue(shipKey, out var placements) ? placements : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// There is no try/catch here, so read and parse errors propagate to the calling methods, which
    /// catch them. A missing file or a JSON null yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, List<CargoBoxPlacement>> LoadAllCargoPlacements()
    {
        if (!File.Exists(CargoPlacementsFile))
            return [];
        var json = File.ReadAllText(CargoPlacementsFile);
        return JsonSerializer.Deserialize<Dictionary<string, List<CargoBoxPlacement>>>(json) ?? [];
    }

    public static void ClearCargoPlacements(string shipKey)
    {
        try
        {
            var all = LoadAllCargoPlacements();
            // The file is rewritten only when the ship key was present. Clearing an unknown ship
            // leaves the file untouched.
            if (all.Remove(shipKey))
                File.WriteAllText(CargoPlacementsFile, JsonSerializer.Serialize(all, JsonOptions));
        }
        catch { /* non-critical */ }
    }

    // ── Trade History ──

    public static void SaveTradeHistory(List<TradeHistoryEntry> entries)
    {
        try { File.WriteAllText(TradeHistoryFile, JsonSerializer.Serialize(entries, JsonOptions)); }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Unlike the trade-route and cargo loads, this returns an empty list rather than null when
    /// there is no data or an error occurs.
    /// </summary>
    public static List<TradeHistoryEntry> LoadTradeHistory()
    {
        try
        {
            if (!File.Exists(TradeHistoryFile)) return [];
            return JsonSerializer.Deserialize<List<TradeHistoryEntry>>(File.ReadAllText(TradeHistoryFile), JsonOptions) ?? [];
        }
        catch { return []; }
    }

    public static void DeleteTradeHistoryEntry(string id)
    {
        try
        {
            // Read-modify-write of the whole list. The file is rewritten only when an entry was
            // removed, so an unknown id, or a file that could not be read, leaves it as it is.
            var entries = LoadTradeHistory();
            // RemoveAll drops every entry with a matching id, so duplicates are removed together.
            if (entries.RemoveAll(e => e.Id == id) > 0)
                SaveTradeHistory(entries);
        }
        catch { /* non-critical */ }
    }

    // ── Notes ──

    public static void SaveNotes(List<NoteItem> notes)
    {
        try { File.WriteAllText(NotesFile, JsonSerializer.Serialize(notes, JsonOptions)); }
        catch { /* non-critical */ }
    }

    public static List<NoteItem> LoadNotes()
    {
        try
        {
            if (!File.Exists(NotesFile)) return [];
            return JsonSerializer.Deserialize<List<NoteItem>>(File.ReadAllText(NotesFile), JsonOptions) ?? [];
        }
        catch { return []; }
    }

    public static void DeleteNote(string id)
    {
        try
        {
            // As with history, an unreadable file loads empty and is not overwritten.
            var notes = LoadNotes();
            // Every note with a matching id is removed at once, and the list is saved only when
            // the count removed is above zero.
            if (notes.RemoveAll(n => n.Id == id) > 0)
                SaveNotes(notes);
        }
        catch { /* non-critical */ }
    }
}
