using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DallaDex.Core.Services;

/// <summary>
/// Tracks which announcement ids the user has seen, per user. Backs the
/// topbar unread badge, the panel-open per-row "unread" arrow, and the
/// reader-open "mark as read" behaviour. Per-user partitioning means a
/// dev sharing a machine with a non-dev still gets their own unread
/// counter right.
///
/// Stored in the user-data folder as seen-announcements.json as
/// Dictionary&lt;userId, List&lt;announcementId&gt;&gt;. Lazy-loaded on first
/// use so the file doesn't get touched until something actually queries
/// it.
///
/// Thread-safe — every public method locks before mutating the in-memory
/// dictionary + the backing file. Writes are small (&lt;100 bytes typical)
/// so the IO cost is negligible.
/// </summary>
public class SeenAnnouncementsService
{
    private static readonly string FilePath =
        AppPaths.UserDataFile("seen-announcements.json");

    private readonly object _lock = new();
    private Dictionary<string, HashSet<string>> _perUser = new();
    private bool _loaded;

    private void EnsureLoaded()
    {
        lock (_lock)
        {
            if (_loaded) return;
            // Set before reading so a missing or unreadable file is not retried on every call.
            _loaded = true;
            if (!File.Exists(FilePath)) return;
            try
            {
                var raw = File.ReadAllText(FilePath);
                var parsed = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(raw);
                // A user mapped to null in the file makes the HashSet constructor throw, which
                // lands in the catch and drops the state of every user; duplicate ids collapse
                // into the set.
                if (parsed != null)
                    _perUser = parsed.ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value));
            }
            catch
            {
                // Corrupt file → start fresh. We can't surface this in the
                // user UI cleanly so silent recovery is correct.
                _perUser = new();
            }
        }
    }

    /// <summary>
    /// Called only from MarkSeen with _lock held, so file writes never overlap.
    /// </summary>
    private void Persist()
    {
        try
        {
            var dict = _perUser.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Best-effort persist — if the disk write fails the in-memory
            // state still reflects what the user saw this session.
        }
    }

    /// <summary>How many of the supplied ids this user has NOT yet seen.
    /// Use against the unfiltered announcement list to drive the badge
    /// pill — audience matters separately and is filtered upstream.</summary>
    public int CountUnread(string? userId, IEnumerable<string> ids)
    {
        // No user means nothing counts as unread, so the badge shows 0.
        if (string.IsNullOrEmpty(userId)) return 0;
        EnsureLoaded();
        lock (_lock)
        {
            // A user with no entry has seen nothing, so every supplied id counts, duplicates
            // included.
            if (!_perUser.TryGetValue(userId, out var seen)) return ids.Count();
            return ids.Count(id => !seen.Contains(id));
        }
    }

    /// <summary>Per-row unread dot — true when the user hasn't seen this id.</summary>
    public bool IsUnread(string? userId, string? announcementId)
    {
        // Missing ids are treated as seen, so no dot appears.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(announcementId)) return false;
        EnsureLoaded();
        lock (_lock)
        {
            return !_perUser.TryGetValue(userId, out var seen) || !seen.Contains(announcementId);
        }
    }

    /// <summary>Batch-mark a set of ids as seen for this user. Idempotent;
    /// re-marking already-seen ids is a no-op. Triggers persist only when
    /// the set actually changed.</summary>
    public void MarkSeen(string? userId, IEnumerable<string> ids)
    {
        if (string.IsNullOrEmpty(userId)) return;
        EnsureLoaded();
        lock (_lock)
        {
            if (!_perUser.TryGetValue(userId, out var seen))
            {
                seen = new HashSet<string>();
                // The new entry stays in memory even when no id is added; it reaches disk only
                // with a later change.
                _perUser[userId] = seen;
            }
            bool changed = false;
            foreach (var id in ids)
            {
                // Null or empty ids are skipped, never stored.
                if (string.IsNullOrEmpty(id)) continue;
                if (seen.Add(id)) changed = true;
            }
            if (changed) Persist();
        }
    }
}
