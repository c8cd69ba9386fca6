/*
 * Maps mission records from JSON and turns their raw fields into display values: cleaned
 * description text, title-cased guild and faction, locality names resolved through a lookup,
 * crime-stat and standing ranges, XP figures and cooldown durations. Every display property is
 * computed on each read, and nothing is cached. FormatMissionText is shared by the description and
 * by the prerequisite mission titles, so both get the same cleanup. The remaining classes carry
 * blueprint pool data and the envelopes for the search and mission-blueprint responses.
 */
using System.Text.Json.Serialization;

namespace DallaDex.Core.Models;

public class MissionDto
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("missionTitle")]
    public string? MissionTitle { get; set; }

    [JsonPropertyName("missionDescription")]
    public string? MissionDescription { get; set; }

    [JsonPropertyName("contractName")]
    public string ContractName { get; set; } = "";

    [JsonPropertyName("guild")]
    public string Guild { get; set; } = "";

    [JsonPropertyName("faction")]
    public string Faction { get; set; } = "";

    [JsonPropertyName("chance")]
    public double Chance { get; set; }

    [JsonPropertyName("poolGuid")]
    public string PoolGuid { get; set; } = "";

    [JsonPropertyName("locationGuids")]
    public List<string>? LocationGuids { get; set; }

    [JsonPropertyName("locationNames")]
    public List<string>? LocationNames { get; set; }

    [JsonPropertyName("localityGuids")]
    public List<string>? LocalityGuids { get; set; }

    [JsonPropertyName("localityNames")]
    public List<string>? LocalityNames { get; set; }

    [JsonPropertyName("minCrimeStat")]
    public int? MinCrimeStat { get; set; }

    [JsonPropertyName("maxCrimeStat")]
    public int? MaxCrimeStat { get; set; }

    [JsonPropertyName("minStanding")]
    public string? MinStanding { get; set; }

    [JsonPropertyName("maxStanding")]
    public string? MaxStanding { get; set; }

    [JsonPropertyName("minStandingName")]
    public string? MinStandingName { get; set; }

    [JsonPropertyName("maxStandingName")]
    public string? MaxStandingName { get; set; }

    [JsonPropertyName("factionReputationGuid")]
    public string? FactionReputationGuid { get; set; }

    [JsonPropertyName("factionReputationName")]
    public string? FactionReputationName { get; set; }

    [JsonPropertyName("requiredCompletedTags")]
    public List<string>? RequiredCompletedTags { get; set; }

    [JsonPropertyName("requiredCompletedMissionTitles")]
    public List<string>? RequiredCompletedMissionTitles { get; set; }

    [JsonPropertyName("minStandingXp")]
    public double? MinStandingXp { get; set; }

    [JsonPropertyName("maxStandingXp")]
    public double? MaxStandingXp { get; set; }

    [JsonPropertyName("maxPlayersPerInstance")]
    public int? MaxPlayersPerInstance { get; set; }

    [JsonPropertyName("onceOnly")]
    public bool? OnceOnly { get; set; }

    [JsonPropertyName("availableInPrison")]
    public bool? AvailableInPrison { get; set; }

    [JsonPropertyName("canReacceptAfterAbandoning")]
    public bool? CanReacceptAfterAbandoning { get; set; }

    [JsonPropertyName("abandonedCooldownTime")]
    public double? AbandonedCooldownTime { get; set; }

    [JsonPropertyName("canReacceptAfterFailing")]
    public bool? CanReacceptAfterFailing { get; set; }

    [JsonPropertyName("hasPersonalCooldown")]
    public bool? HasPersonalCooldown { get; set; }

    [JsonPropertyName("personalCooldownTime")]
    public double? PersonalCooldownTime { get; set; }

    [JsonPropertyName("respawnTime")]
    public double? RespawnTime { get; set; }

    [JsonPropertyName("instanceLifeTime")]
    public double? InstanceLifeTime { get; set; }

    [JsonPropertyName("isIllegal")]
    public bool? IsIllegal { get; set; }

    [JsonPropertyName("notForRelease")]
    public bool? NotForRelease { get; set; }

    [JsonPropertyName("workInProgress")]
    public bool? WorkInProgress { get; set; }

    /// <summary>
    /// Null only when there is no description. Otherwise the text goes through the full cleanup.
    /// </summary>
    [JsonIgnore]
    public string? FormattedDescription => MissionDescription is null ? null : FormatMissionText(MissionDescription);

    /// <summary>
    /// The order matters. Escapes are unescaped first so that the whitespace collapse sees real
    /// newlines, and the whitespace collapse runs last because tag removal leaves gaps. For
    /// example, "Go to ~mission(Location|Address)\n\n\n\nNow" with literal backslashes becomes "Go
    /// to [Location]\n\nNow". A key with no case of its own, such as "~mission(Reward)", becomes
    /// "[Reward]". The pattern stops at the first ')', and a Contractor|SignOff tag vanishes
    /// entirely.
    /// </summary>
    private static string FormatMissionText(string text)
    {
        // Convert escaped newlines to real ones and escaped tabs to spaces
        text = text.Replace("\\n", "\n").Replace("\\t", "  ");
        
        // Replace known template tags with readable placeholders
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"~mission\(([^)]+)\)",
            m => m.Groups[1].Value switch
            {
                "TargetName" => "[Target]",
                "Location|Address" or "Location" => "[Location]",
                "Destination|Address" or "Destination" => "[Destination]",
                "Danger" => "[Danger Level]",
                "Item" => "[Item]",
                "MissionMaxSCUSize" => "[Max SCU]",
                "Contractor|SignOff" => "",
                _ => $"[{m.Groups[1].Value}]"
            });

        // Strip Star Citizen inline formatting tags: color (<EMn>), font (<font>),
        // and styling spans (<span>, <ph>).
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"</?(?:EM[1-5]|em[1-5]|b|i|font|span|ph|SCREAM|scream|pause|beat|int|boost|flight|ship|louder)(?:\s[^>]*)?>",
            "");

        // Strip ambient audio/voice annotation tags,
        // e.g. <alarms>, <Breathing>, <Grunt>, <laughing>.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"</?(?:alarms|bang|beep|breathing|Breathing|Cheer|chuckle|chuckles|cough|exhale|grunt|Grunt|hum|impact|laugh|laughing|Laughing|laughs|Laughs|Loading|None|scream|SCREAM|sigh|Smoking|Sniff|Stretch|Unselected|whistles|yawn|years|gunfire|Yawn)>",
            "");

        // Collapse whitespace
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]{2,}", " ");
        // A literal "\t" has already become two spaces, so the line above shrinks it to one. Here,
        // runs of three or more newlines become a single blank line, while a pair of newlines is
        // kept.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\n{3,}", "\n\n");
        
        // Trimming removes whitespace that removed tags left at either end.
        return text.Trim();
    }

    /// <summary>
    /// Falls back to ContractName only when MissionTitle is null. An empty title is returned as it
    /// is.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => MissionTitle ?? ContractName;

    /// <summary>
    /// Chance is a fraction: 0.25 shows as "25%".
    /// </summary>
    [JsonIgnore]
    public string ChanceDisplay => $"{Chance * 100:F0}%";

    /// <summary>
    /// For example, "foo_bar_guild" loses its suffix, becomes "foo bar" and is title-cased to "Foo
    /// Bar" using the current culture.
    /// </summary>
    [JsonIgnore]
    public string GuildDisplay => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Guild.Replace("_guild", "").Replace("_", " "));

    /// <summary>
    /// "agency" gets a leading space wherever it appears, so "fooagency" becomes "Foo Agency".
    /// </summary>
    [JsonIgnore]
    public string FactionDisplay => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Faction.Replace("agency", " Agency").Replace("_", " ").Trim());

    /// <summary>
    /// With both names it shows "Min – Max" joined by an en dash. With only one it shows that name,
    /// and with neither it returns null.
    /// </summary>
    [JsonIgnore]
    public string? StandingDisplay
    {
        get
        {
            if (MinStandingName is null && MaxStandingName is null)
                return null;
            if (MinStandingName is not null && MaxStandingName is not null)
                return $"{MinStandingName} – {MaxStandingName}";
            return MinStandingName ?? MaxStandingName;
        }
    }

    /// <summary>
    /// Keys match case-insensitively. Several keys share one value, which is why callers
    /// deduplicate after resolving.
    /// </summary>
    private static readonly Dictionary<string, string> LocalityNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Stanton"]        = "Stanton",
        ["Stanton1"]       = "Hurston",
        ["Stanton2"]       = "Crusader",
        ["Stanton3"]       = "ArcCorp",
        ["Stanton4"]       = "microTech",
        ["Pyro"]           = "Pyro",
        ["Pyro1"]          = "Pyro I",
        ["Pyro2"]          = "Pyro II",
        ["Pyro3"]          = "Pyro III",
        ["Pyro4"]          = "Pyro IV",
        ["Pyro5"]          = "Pyro V",
        ["Pyro6"]          = "Pyro VI",
        ["Nyx"]            = "Nyx",
        ["NyxSolarSystem"] = "Nyx",
        ["RegionA"]        = "Nyx",
        ["RegionB"]        = "Nyx",
        ["RegionC"]        = "Nyx",
        ["RegionD"]        = "Nyx",
    };

    /// <summary>
    /// The raw value is trimmed only for the lookup. An unmapped name comes back untrimmed with
    /// underscores turned into spaces, so "Some_Place" gives "Some Place".
    /// </summary>
    public static string ResolveLocalityName(string raw)
        => LocalityNameMap.TryGetValue(raw.Trim(), out var mapped) ? mapped : raw.Replace("_", " ");

    /// <summary>
    /// Returns a new sorted, deduplicated list, and an empty list rather than null when there are
    /// no names.
    /// </summary>
    [JsonIgnore]
    public List<string> ResolvedLocalities
        => LocalityNames is { Count: > 0 }
            ? LocalityNames.Select(ResolveLocalityName).Distinct().OrderBy(x => x).ToList()
            : [];

    /// <summary>
    /// Location names also go through the locality map. Both display strings keep the first-seen
    /// order, drop duplicates after mapping and are null when the list is empty.
    /// </summary>
    [JsonIgnore]
    public string? LocationDisplay => LocationNames is { Count: > 0 }
        ? string.Join(", ", LocationNames.Select(ResolveLocalityName).Distinct())
        : null;

    [JsonIgnore]
    public string? LocalityDisplay => LocalityNames is { Count: > 0 }
        ? string.Join(", ", LocalityNames.Select(ResolveLocalityName).Distinct())
        : null;

    /// <summary>
    /// Null only when both bounds are missing. A missing minimum counts as 0 and a missing maximum
    /// as 5, and a range of 0 to 5 or wider reads "Any". For example, a minimum of 2 alone gives
    /// "2-5", and a maximum of 5 alone gives "Any".
    /// </summary>
    [JsonIgnore]
    public string? CrimeStatDisplay
    {
        get
        {
            if (MinCrimeStat is null && MaxCrimeStat is null)
                return null;
            int min = MinCrimeStat ?? 0;
            int max = MaxCrimeStat ?? 5;
            if (min == 0 && max >= 5)
                return "Any";
            return $"{min}-{max}";
        }
    }

    /// <summary>
    /// Counts location, locality, minimum crime stat, minimum standing, faction reputation and
    /// required tags. Mission chains are reported separately by HasMissionChain.
    /// </summary>
    [JsonIgnore]
    public bool HasPrerequisites
        => LocationNames is { Count: > 0 }
            || LocalityNames is { Count: > 0 }
            || MinCrimeStat is not null
            || MinStandingName is not null
            || FactionReputationName is not null
            || RequiredCompletedTags is { Count: > 0 };

    /// <summary>
    /// Builds a new list on each read. Titles are cleaned before deduplication, so two raw titles
    /// that differ only in markup collapse into one entry.
    /// </summary>
    [JsonIgnore]
    public List<string> MissionChainEntries
    {
        get
        {
            if (RequiredCompletedMissionTitles is null || RequiredCompletedMissionTitles.Count <= 0)
                return new List<string>();

            return RequiredCompletedMissionTitles.Select(FormatMissionText).Distinct().ToList();
        }
    }

    [JsonIgnore]
    public bool HasMissionChain => MissionChainEntries.Count > 0;

    /// <summary>
    /// Values of 1000 or more get invariant comma grouping: 12500 gives "12,500 XP". Smaller values
    /// are truncated: 999.9 gives "999 XP".
    /// </summary>
    private static string FormatXp(double xp)
        => xp >= 1000 ? xp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " XP"
                      : ((int)xp) + " XP";

    [JsonIgnore]
    public string? MinStandingXpDisplay => MinStandingXp is null ? null : FormatXp(MinStandingXp.Value);

    [JsonIgnore]
    public string? MaxStandingXpDisplay => MaxStandingXp is null ? null : FormatXp(MaxStandingXp.Value);

    /// <summary>
    /// "Yes" only for more than one player. A null value or 1 gives "No".
    /// </summary>
    [JsonIgnore]
    public string ShareableDisplay => MaxPlayersPerInstance is not null and > 1 ? "Yes" : "No";

    /// <summary>
    /// These flags show "Yes" only when true. Both null and false give "No".
    /// </summary>
    [JsonIgnore]
    public string IllegalDisplay => IsIllegal == true ? "Yes" : "No";

    [JsonIgnore]
    public string OnceOnlyDisplay => OnceOnly == true ? "Yes" : "No";

    [JsonIgnore]
    public string ReacceptAfterAbandonDisplay => CanReacceptAfterAbandoning == true ? "Yes" : "No";

    [JsonIgnore]
    public string ReacceptAfterFailDisplay => CanReacceptAfterFailing == true ? "Yes" : "No";

    /// <summary>
    /// The personal cooldown wins when it is flagged and positive. Otherwise a positive respawn
    /// time is used, and FormatDuration treats either value as minutes. For example, a flagged
    /// personal cooldown of 0 with a RespawnTime of 30 gives "30m".
    /// </summary>
    [JsonIgnore]
    public string? CooldownDisplay
    {
        get
        {
            var minutes = HasPersonalCooldown == true && PersonalCooldownTime is > 0
                ? PersonalCooldownTime
                : RespawnTime is > 0 ? RespawnTime : null;

            if (minutes is null or 0)
                return null;

            return FormatDuration(minutes.Value);
        }
    }

    /// <summary>
    /// Below an hour: 45.4 gives "45m". Below a day, hours are truncated and minutes rounded: 90
    /// gives "1h 30m". From a day up, days are truncated and hours rounded: 1500 gives "1d 1h", and
    /// 2880 gives "2d". Each rounding carries into the next unit: 119.7 gives "2h", 2879 "2d".
    /// </summary>
    private static string FormatDuration(double minutes)
    {
        // Rounding to whole minutes first lets the branch tests work on integers, so 59.6 becomes
        // 60 and gives "1h". Math.Round rounds a midpoint to the even value, so 44.5 gives "44m".
        minutes = Math.Round(minutes);
        if (minutes < 60)
            return $"{(int)Math.Round(minutes)}m";
        if (minutes < 1440)
        {
            int h = (int)(minutes / 60);
            int m = (int)Math.Round(minutes - h * 60);
            return m > 0 ? $"{h}h {m}m" : $"{h}h";
        }
        // From a day up, the minutes are rounded to whole hours and leftover minutes are dropped.
        // The midpoint goes to even, so 1470 gives 24.5 hours, rounded to 24, which shows as "1d",
        // while 1530 gives 25.5 hours, rounded to 26, which shows as "1d 2h".
        double hours = Math.Round(minutes / 60);
        int d = (int)(hours / 24);
        int rh = (int)(hours - d * 24);
        return rh > 0 ? $"{d}d {rh}h" : $"{d}d";
    }

    /// <summary>
    /// A flag that is present counts even when it is false. The cooldown counts only when it
    /// produces display text.
    /// </summary>
    [JsonIgnore]
    public bool HasAvailabilityInfo
        => MaxPlayersPerInstance is not null
           || IsIllegal is not null
           || OnceOnly is not null
           || CanReacceptAfterAbandoning is not null
           || CanReacceptAfterFailing is not null
           || CooldownDisplay is not null;
}

/// <summary>
/// One weighted blueprint in a pool, identified by GUID with an optional display name.
/// </summary>
public class BlueprintPoolEntryDto
{
    [JsonPropertyName("blueprintGuid")]
    public string BlueprintGuid { get; set; } = "";

    [JsonPropertyName("blueprintDisplayName")]
    public string? BlueprintDisplayName { get; set; }

    [JsonPropertyName("weight")]
    public double Weight { get; set; }
}

/// <summary>
/// Entries default to an empty list when the key is absent from the JSON.
/// </summary>
public class BlueprintPoolDto
{
    [JsonPropertyName("_id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("poolGuid")]
    public string PoolGuid { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("blueprints")]
    public List<BlueprintPoolEntryDto> Blueprints { get; set; } = new();
}

public class MissionSearchResponse
{
    [JsonPropertyName("missions")]
    public List<MissionDto> Missions { get; set; } = new();
}

/// <summary>
/// Carries the same fields as a pool entry, plus an optional full blueprint record.
/// </summary>
public class MissionBlueprintEntry
{
    [JsonPropertyName("blueprintGuid")]
    public string BlueprintGuid { get; set; } = "";

    [JsonPropertyName("blueprintDisplayName")]
    public string? BlueprintDisplayName { get; set; }

    [JsonPropertyName("weight")]
    public double Weight { get; set; }

    [JsonPropertyName("blueprint")]
    public BlueprintDto? Blueprint { get; set; }
}

/// <summary>
/// Bundles a mission, its blueprint pool and the pool's entries in one response. Missing objects
/// stay null, and a missing list stays empty.
/// </summary>
public class MissionBlueprintsResponse
{
    [JsonPropertyName("mission")]
    public MissionDto? Mission { get; set; }

    [JsonPropertyName("pool")]
    public BlueprintPoolDto? Pool { get; set; }

    [JsonPropertyName("blueprints")]
    public List<MissionBlueprintEntry> Blueprints { get; set; } = new();
}
