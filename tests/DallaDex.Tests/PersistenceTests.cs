/*
 * Round-trips user data through the cargo audit, session persistence and seen-announcement
 * services. Also checks that a write or delete meeting a file it can't parse leaves that file byte
 * for byte as it was.
 */
using DallaDex.Core;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using Xunit;

namespace DallaDex.Tests;

public class PersistenceTests
{
    [Fact]
    public void CargoAuditAppendsEachContract()
    {
        var audit = new CargoAuditService();
        // Counts are taken relative to whatever the audit file already holds.
        int before = audit.LoadEntries().Count;
        audit.RecordContract(new CargoContract { CargoType = "Gold", PickupLocation = "A", DeliveryLocation = "B", Boxes2Scu = 3 });
        audit.RecordContract(new CargoContract { CargoType = "Tin", Boxes1Scu = 1 });
        var entries = audit.LoadEntries();
        Assert.Equal(before + 2, entries.Count);
        // Three 2 SCU boxes total 6 SCU.
        Assert.Equal(("Gold", 6), (entries[before].CargoType, entries[before].TotalScu));

        // An audit file that can't be read fails the record and keeps its history.
        var path = AppPaths.UserDataFile("cargo-audit.json");
        // Truncated JSON: recording must throw and must not overwrite the file.
        File.WriteAllText(path, "[{\"CargoType\":");
        Assert.ThrowsAny<Exception>(() => audit.RecordContract(new CargoContract { CargoType = "Tin" }));
        Assert.Equal("[{\"CargoType\":", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void TradeRoutesAndCargoContractsRoundTrip()
    {
        SessionPersistenceService.SaveTradeRoutes(new[] { new TradeRouteEntry { CommodityName = "Laranite", Amount = 32, BuyPrice = 27.1, CurrentStep = TradeStep.Sell } });
        var route = Assert.Single(SessionPersistenceService.LoadTradeRoutes()!);
        Assert.Equal(("Laranite", 32, TradeStep.Sell), (route.CommodityName, route.Amount, route.CurrentStep));
        SessionPersistenceService.ClearTradeRoutes();
        // Clearing makes Load return null, and so does saving an empty list.
        Assert.Null(SessionPersistenceService.LoadTradeRoutes());
        SessionPersistenceService.SaveTradeRoutes(Array.Empty<TradeRouteEntry>());
        Assert.Null(SessionPersistenceService.LoadTradeRoutes());

        var contract = new CargoContract { CargoType = "Steel", Boxes16Scu = 2, BoxBreakdown = "2×16", JobGroup = Guid.NewGuid() };
        SessionPersistenceService.SaveCargoContracts(new[] { contract });
        var loaded = Assert.Single(SessionPersistenceService.LoadCargoContracts()!);
        // The id, the computed 2 × 16 = 32 SCU, the breakdown text and the job group all survive
        // the round trip.
        Assert.Equal((contract.Id, 32, "2×16", contract.JobGroup), (loaded.Id, loaded.TotalScu, loaded.BoxBreakdown, loaded.JobGroup));
        SessionPersistenceService.ClearCargoContracts();
        Assert.Null(SessionPersistenceService.LoadCargoContracts());
    }

    [Fact]
    public void PlacementsAreKeptPerShip()
    {
        SessionPersistenceService.SaveCargoPlacements("ship_a", new[] { new CargoBoxPlacement { SizeScu = 8, X = 1 } });
        SessionPersistenceService.SaveCargoPlacements("ship_b", new[] { new CargoBoxPlacement { SizeScu = 2 } });
        Assert.Equal(1, Assert.Single(SessionPersistenceService.LoadCargoPlacements("ship_a")!).X);
        // Placements are keyed by ship, so clearing ship_a leaves ship_b's.
        SessionPersistenceService.ClearCargoPlacements("ship_a");
        Assert.Null(SessionPersistenceService.LoadCargoPlacements("ship_a"));
        Assert.NotNull(SessionPersistenceService.LoadCargoPlacements("ship_b"));
        SessionPersistenceService.ClearCargoPlacements("ship_b");
    }

    [Fact]
    public void HistoryAndNotesDeleteById()
    {
        SessionPersistenceService.SaveTradeHistory(new() { new TradeHistoryEntry { Id = "h1" }, new TradeHistoryEntry { Id = "h2" } });
        SessionPersistenceService.DeleteTradeHistoryEntry("h1");
        Assert.Equal("h2", Assert.Single(SessionPersistenceService.LoadTradeHistory()).Id);
        SessionPersistenceService.SaveNotes(new() { new NoteItem { Id = "n1", Text = "buy fuel" } });
        // Deleting an id that isn't there changes nothing.
        SessionPersistenceService.DeleteNote("missing");
        Assert.Equal("buy fuel", Assert.Single(SessionPersistenceService.LoadNotes()).Text);
        SessionPersistenceService.DeleteNote("n1");
        Assert.Empty(SessionPersistenceService.LoadNotes());

        // A delete while the file can't be read leaves the file as it is.
        foreach (var (file, delete) in new (string, Action)[] {
            ("trade-history.json", () => SessionPersistenceService.DeleteTradeHistoryEntry("h2")),
            ("notes.json", () => SessionPersistenceService.DeleteNote("n1")) })
        {
            var path = AppPaths.UserDataFile(file);
            File.WriteAllText(path, "[{\"Id\": \"n1\",");
            // The call is not wrapped, so the delete must also finish without throwing.
            delete();
            Assert.Equal("[{\"Id\": \"n1\",", File.ReadAllText(path));
        }
    }

    [Fact]
    public void SeenAnnouncementsPerUserAndPersisted()
    {
        var seen = new SeenAnnouncementsService();
        // With no user, nothing counts as unread. A user who has seen nothing has every id unread.
        Assert.Equal(0, seen.CountUnread(null, new[] { "a" }));
        Assert.Equal(2, seen.CountUnread("alice", new[] { "a", "b" }));
        // Seen ids are kept per user, and an empty id is accepted.
        seen.MarkSeen("alice", new[] { "a", "" });
        Assert.False(seen.IsUnread("alice", "a"));
        Assert.True(seen.IsUnread("bob", "a"));
        // A new instance reads what the first one wrote.
        Assert.Equal(1, new SeenAnnouncementsService().CountUnread("alice", new[] { "a", "b" }));
        Assert.True(File.Exists(AppPaths.UserDataFile("seen-announcements.json")));
    }
}
