using DallaDex.Core;
using DallaDex.Core.Models;
using Xunit;

namespace DallaDex.Tests;

public class CoreBasicsTests
{
    [Fact]
    public void AppPathsCreatesFoldersMigratesLegacyFilesAndFindsData()
    {
        Assert.StartsWith(TestEnv.Home, AppPaths.UserDataDir);
        Assert.True(Directory.Exists(Path.Combine(AppPaths.UserDataDir, "logs")));
        // Copied, not moved.
        Assert.True(File.Exists(AppPaths.UserDataFile("notes.json")));
        Assert.True(File.Exists(Path.Combine(TestEnv.LocalAppData, "DallaDex", "notes.json")));
        Assert.EndsWith(Path.Combine("data", "locations.json"), AppPaths.FindInstallDataFile("locations.json"));
        Assert.Null(AppPaths.FindInstallDataFile("no-such-file.json"));
    }

    [Fact]
    public void MaterialAndProjectProgress()
    {
        var ore = new MaterialProgressDto { Required = 10, Gathered = 12 };      // 6 after refining
        var parts = new MaterialProgressDto { Required = 4, Unit = "qty", Gathered = 4 };
        var unknown = new MaterialProgressDto { Required = 0, Gathered = 3 };
        Assert.Equal(4, ore.Remaining);
        Assert.Equal(60, ore.PercentComplete, 3);
        Assert.Equal("60%", ore.StatusIcon);
        Assert.True(parts.IsComplete);
        Assert.Equal("✔", parts.StatusIcon);
        Assert.Equal("?", unknown.StatusIcon);
        ore.Gathered = -5;
        Assert.Equal(0, ore.Gathered);

        var project = new CraftProjectDto { Status = "ready", MaterialProgress = new() { ore, parts, unknown } };
        Assert.Equal(50, project.OverallPercent, 3);
        Assert.False(project.IsReady);
        Assert.Equal("Ready to Craft", project.StatusLabel);
        var changed = new List<string?>();
        project.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        ore.Gathered = 20;
        Assert.True(project.IsReady);
        Assert.Contains(nameof(CraftProjectDto.OverallPercent), changed);
    }

    [Fact]
    public void MissionDisplayTexts()
    {
        var mission = new MissionDto
        {
            ContractName = "Deliver", Guild = "hauling_guild", Chance = 0.25,
            MissionDescription = "Go to ~mission(Location|Address)\\nwith <EM4>care</EM4>  now.~mission(Contractor|SignOff)",
            MinCrimeStat = 0, MaxCrimeStat = 5, LocalityNames = new() { "Stanton2", "Pyro_Belt", "Stanton2" },
            MinStandingXp = 12500, MaxStandingXp = 250, HasPersonalCooldown = true, PersonalCooldownTime = 1530
        };
        Assert.Equal("Go to [Location]\nwith care now.", mission.FormattedDescription);
        Assert.Equal("Deliver", mission.DisplayTitle);
        Assert.Equal("25%", mission.ChanceDisplay);
        Assert.Equal("Hauling", mission.GuildDisplay);
        Assert.Equal("Any", mission.CrimeStatDisplay);
        mission.MinCrimeStat = 2;
        Assert.Equal("2-5", mission.CrimeStatDisplay);
        Assert.Equal("12,500 XP", mission.MinStandingXpDisplay);
        Assert.Equal("250 XP", mission.MaxStandingXpDisplay);
        Assert.Equal("1d 2h", mission.CooldownDisplay);
        Assert.Equal("Crusader, Pyro Belt", mission.LocalityDisplay);
        Assert.Equal(new[] { "Crusader", "Pyro Belt" }, mission.ResolvedLocalities);
        Assert.True(mission.HasPrerequisites);
    }

    [Fact]
    public void ScanHistoryEntryFromResult()
    {
        var matched = ScanHistoryEntry.FromResult(new MiningScanResult
        {
            RsValue = 6340, Match = new MiningSignatureDto { Name = "Quantanium", RsValue = 3170 },
            Confidence = "high", RockCount = 2, MiningMethod = "ship"
        });
        Assert.Equal("Quantanium", matched.MaterialName);
        Assert.Equal("2x", matched.RockCountDisplay);
        Assert.Equal("#4ADE80", matched.ConfidenceColor);
        Assert.Equal("ROC Mineable", ScanHistoryEntry.FromResult(new MiningScanResult { MiningMethod = "roc" }).MaterialName);
        var unknown = ScanHistoryEntry.FromResult(new MiningScanResult { RockCount = 1 });
        Assert.Equal("Unknown", unknown.MaterialName);
        Assert.Equal("", unknown.RockCountDisplay);
        Assert.Equal("-", unknown.RsDisplay);
    }
}
