using System;
using System.Diagnostics;
using System.IO;

namespace DallaDex.Core;

/// <summary>
/// Static properties initialize in textual order, so InstallDir is set before InitUserDataDir runs.
/// The first use of this class creates the user data folders.
/// </summary>
public static class AppPaths
{
    /// <summary>Directory where the application assemblies live.</summary>
    public static string InstallDir { get; } = AppContext.BaseDirectory;

    /// <summary>User-mutable data directory. Creates and migrates from legacy location if needed.</summary>
    public static string UserDataDir { get; } = InitUserDataDir();

    /// <summary>Find a data file in the install directory (e.g., commodities-price-history.json, ships-pricing.json).</summary>
    public static string? FindInstallDataFile(string fileName)
    {
        // Candidates are tried in order and the first existing file wins, so an installed data
        // folder shadows any source-tree copy.
        string[] candidates = new[]
        {
            // Installed layout: data/ alongside app binaries
            Path.Combine(InstallDir, "data", fileName),
            // Source tree layout (dev builds)
            Path.Combine(InstallDir, "..", "..", "..", "..", "..", "data", fileName),
            // Fallback one level up
            Path.Combine(InstallDir, "..", "..", "..", "..", "data", fileName),
        };

        foreach (string candidate in candidates)
        {
            // GetFullPath collapses the ".." segments so the returned path is absolute.
            string full = Path.GetFullPath(candidate);
            if (File.Exists(full)) return full;
        }

        // No candidate exists, so callers must handle null.
        return null;
    }

    /// <summary>Path to a user-mutable runtime data file.</summary>
    public static string UserDataFile(string fileName) => Path.Combine(UserDataDir, fileName);

    /// <summary>Path to the data/ subdirectory within the install directory.</summary>
    public static string InstallDataDir => Path.Combine(InstallDir, "data");

    /// <summary>Path to a log file under the user data logs directory.</summary>
    public static string LogFile(string fileName) => Path.Combine(UserDataDir, "logs", fileName);

    /// <summary>
    /// Append a line to a diagnostic log file under the user data logs directory.
    /// Compiled out in release builds. Prepends HH:mm:ss.fff timestamp.
    /// </summary>
    [Conditional("DEBUG")]
    public static void DebugLog(string logFileName, string message)
    {
        // Logging failures are swallowed so diagnostics never throw into the caller. A deleted
        // logs folder silently drops entries.
        try
        {
            // Escape embedded line breaks so each log entry stays on a single physical line.
            string escaped = (message ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");
            // Local time without a date, e.g. "14:03:07.250 - message".
            File.AppendAllText(LogFile(logFileName), $"{DateTime.Now:HH:mm:ss.fff} - {escaped}\n");
        }
        catch { }
    }

    /// <summary>
    /// Append a line to a diagnostic log file under the user data logs directory.
    /// Unlike <see cref="DebugLog"/>, this is compiled in Release builds as well.
    /// </summary>
    public static void SafeDiagnosticLog(string logFileName, string message)
    {
        try
        {
            string escaped = (message ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");
            File.AppendAllText(LogFile(logFileName), $"{DateTime.Now:HH:mm:ss.fff} - {escaped}\n");
        }
        catch { }
    }

    private static string InitUserDataDir()
    {
        string basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DallaDex-UserData");

        // One-time migration from legacy location: LocalAppData/DallaDex/
        string legacyBase = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DallaDex");
        // Migration runs only while the new folder does not exist yet. After any attempt, even a
        // partial one, it does not repeat.
        if (!Directory.Exists(basePath) && Directory.Exists(legacyBase) && !IsReparsePoint(legacyBase))
        {
            try
            {
                Directory.CreateDirectory(basePath);
                Directory.CreateDirectory(Path.Combine(basePath, "logs"));

                // Migrate JSON files (skip reparse points / junctions)
                foreach (string legacyFile in Directory.GetFiles(legacyBase, "*.json"))
                {
                    // Reparse points are skipped so a junction or symlink is never followed out of
                    // the legacy folder.
                    if (IsReparsePoint(legacyFile)) continue;
                    string dest = Path.Combine(basePath, Path.GetFileName(legacyFile));
                    // Existing files in the new location are never overwritten. Legacy files are
                    // copied, not moved.
                    if (!File.Exists(dest))
                        File.Copy(legacyFile, dest);
                }

                string legacyLogs = Path.Combine(legacyBase, "logs");
                if (Directory.Exists(legacyLogs) && !IsReparsePoint(legacyLogs))
                {
                    foreach (string logFile in Directory.GetFiles(legacyLogs))
                    {
                        if (IsReparsePoint(logFile)) continue;
                        string dest = Path.Combine(basePath, "logs", Path.GetFileName(logFile));
                        if (!File.Exists(dest))
                            File.Copy(logFile, dest);
                    }
                }
            }
            catch { }
        }

        // Runs on every start so a deleted folder is recreated. A failure here escapes the type
        // initializer and leaves AppPaths unusable.
        Directory.CreateDirectory(basePath);
        Directory.CreateDirectory(Path.Combine(basePath, "logs"));
        return basePath;
    }

    /// <summary>
    /// Any error reading attributes counts as a reparse point, so unreadable entries are skipped.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            FileAttributes attrs = File.GetAttributes(path);
            return attrs.HasFlag(FileAttributes.ReparsePoint);
        }
        catch { return true; }
    }
}
