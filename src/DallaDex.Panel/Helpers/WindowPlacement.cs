/*
 * Keeps windows' left, top, width and height in one JSON file under string keys. Save rewrites the
 * whole map with the key's entry replaced; Restore applies an entry only if it has exactly four
 * numbers. Both swallow file and JSON errors.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DallaDex.Core;

namespace DallaDex.Panel.Helpers;

/// <summary>Saves and restores windows' positions and sizes by key, in window-placements.json.</summary>
public static class WindowPlacement
{
    private static readonly string FilePath = AppPaths.UserDataFile("window-placements.json");

    public static void Save(string key, Window window)
    {
        try
        {
            var all = LoadAll();
            all[key] = new[] { window.Left, window.Top, window.ActualWidth, window.ActualHeight };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch { /* non-critical */ }
    }

    /// <summary>True when a saved placement was applied.</summary>
    public static bool Restore(string key, Window window)
    {
        try
        {
            if (!LoadAll().TryGetValue(key, out var p) || p.Length != 4) return false;
            // Manual start location lets the restored Left and Top stand.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = p[0];
            window.Top = p[1];
            // A size of zero or less is skipped, leaving the window's own size.
            if (p[2] > 0) window.Width = p[2];
            if (p[3] > 0) window.Height = p[3];
            return true;
        }
        catch { return false; }
    }

    private static Dictionary<string, double[]> LoadAll()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(FilePath)) ?? new()
            : new();
}
