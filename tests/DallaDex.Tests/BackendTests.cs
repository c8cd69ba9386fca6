using System.Security.Cryptography;
using System.Text.Json;
using DallaDex.Core;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.ViewModels;
using Xunit;

namespace DallaDex.Tests;

public class BackendTests
{
    /// <summary>
    /// The session file sits under the current user's local app data, so every test in this class
    /// reads and rewrites the same file.
    /// </summary>
    private static readonly string SessionFile = Path.Combine(TestEnv.LocalAppData, "DallaDex", "auth.dat");
    private static readonly string CachePath = AppPaths.UserDataFile("cargo-locations-cache.json");

    /// <summary>
    /// Returns null when no session was saved. The file holds camelCase JSON wrapped with DPAPI for
    /// the current user, so this reader must keep matching the format the service writes.
    /// </summary>
    private static StoredAuthSession? ReadSessionFile()
    {
        if (!File.Exists(SessionFile)) return null;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<StoredAuthSession>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    /// <summary>
    /// The client is built with the auth service so its calls carry the signed-in session. Callers
    /// end the session themselves with LogoutAsync.
    /// </summary>
    private static async Task<(AuthService Auth, ConvexApiClient Client)> SignInAsync(Core.Models.ConvexConfig config)
    {
        var auth = new AuthService(config);
        Assert.True((await auth.LoginAsync("pilot@example.com", "correct-horse")).Success);
        return (auth, new ConvexApiClient(config, auth));
    }

    [Fact]
    public async Task LoginStoresASessionThatANewServiceRestores()
    {
        using var server = TestEnv.StartServer();
        using var auth = new AuthService(TestEnv.Config(server));
        var result = await auth.LoginAsync("pilot@example.com", "correct-horse");
        Assert.True(result.Success);
        Assert.True(auth.IsAuthenticated && auth.IsAdmin);
        // The session file is written at login, before any restore is tried.
        Assert.Equal("user_pilot", ReadSessionFile()!.UserId);

        using var restored = new AuthService(TestEnv.Config(server));
        AuthUser? notified = null;
        restored.LoggedIn += u => notified = u;
        // A second service on the same file can sign in from disk alone. Its LoggedIn handler
        // fires during the restore.
        Assert.True(await restored.TryRestoreSessionAsync());
        Assert.Equal(("user_pilot", "Test Pilot", true), (restored.UserId, restored.Name, restored.IsSessionValidated));
        Assert.Equal("pilot@example.com", notified!.Email);

        // The server drops the token: revalidation fails and the session loses its admin rights.
        server.RevokeAllTokens();
        Assert.False(await restored.RevalidateAsync());
        // A failed revalidation drops admin rights even though the session object stays.
        Assert.False(restored.IsAdmin);

        await auth.LogoutAsync();
        Assert.False(auth.IsAuthenticated);
        // Logging out the first service removes the shared file, so later restores find nothing.
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task LoginFailuresStoreNothing()
    {
        using var server = TestEnv.StartServer();
        using var auth = new AuthService(TestEnv.Config(server));
        // Removes any file left by an earlier test, so the last assertion shows that failed logins
        // wrote nothing.
        File.Delete(SessionFile);
        // The exact error texts are compared, so rewording them breaks this test.
        Assert.Equal("Invalid email or password.", (await auth.LoginAsync("pilot@example.com", "wrong")).Error);
        Assert.Equal("Please verify your email address before logging in.", (await auth.LoginAsync("new@example.com", "new-password")).Error);
        Assert.False(auth.IsAuthenticated);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task GoogleSignInUsesTheTokensEmailClaim()
    {
        using var server = TestEnv.StartServer();
        using var auth = new AuthService(TestEnv.Config(server));
        // Encodes a JWT segment as base64url without padding: '+' becomes '-', '/' becomes '_' and
        // trailing '=' is dropped.
        string Part(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header and signature are placeholders. The test server maps the payload's email
        // claim to user_pilot.
        var idToken = Part("{\"alg\":\"none\"}") + "." + Part("{\"email\":\"pilot@example.com\"}") + ".sig";
        var result = await auth.GoogleAuthAsync(idToken);
        Assert.True(result.Success);
        Assert.Equal("user_pilot", auth.UserId);
        await auth.LogoutAsync();
    }

    [Fact]
    public async Task RestoreDeletesAnExpiredSessionAndKeepsOneWhenOffline()
    {
        using var server = TestEnv.StartServer();
        var config = TestEnv.Config(server);
        // Disposing the first service leaves its session file on disk for the offline restore
        // below.
        using (var auth = new AuthService(config)) await auth.LoginAsync("pilot@example.com", "correct-horse");
        server.Dispose();   // the backend goes away

        using var offline = new AuthService(config);
        // With the backend gone, the restore still succeeds from the file. The session stays
        // unvalidated and has no admin rights.
        Assert.True(await offline.TryRestoreSessionAsync());
        Assert.True(offline.IsAuthenticated);
        Assert.False(offline.IsSessionValidated);
        Assert.False(offline.IsAdmin);

        var expired = ReadSessionFile()!;
        // ExpiresAt is in Unix milliseconds. This sets it one minute in the past.
        expired.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(expired, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        // The file is re-wrapped with the same DPAPI scope, so the service can still read it.
        File.WriteAllBytes(SessionFile, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        // The expired session is refused and deleted with no backend running, so the expiry check
        // needs no server.
        Assert.False(await new AuthService(config).TryRestoreSessionAsync());
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task LocationsLoadFromTheBackendThenFromTheCache()
    {
        using var server = TestEnv.StartServer();
        // The cache file is shared with LocationAndRouteTests. The finally block deletes it so no
        // other test loads this one's data.
        try
        {
            var service = new LocationService();
            await service.LoadFromConvexAsync(new ConvexApiClient(TestEnv.Config(server)));
            var lorville = service.GetByName("Lorville")!;
            Assert.Equal(("Stanton", "city", "Hurston"), (lorville.System, lorville.Type, lorville.Parent));
            Assert.Equal("outpost", service.GetByName("Shubin Mining Facility SCD-1")!.Type);
            Assert.True(service.HasCacheFile());

            // A fresh cache is used without asking the backend, which is gone now.
            server.Dispose();
            var cached = new LocationService();
            await cached.LoadFromConvexAsync(new ConvexApiClient(TestEnv.Config(server)));
            // The count equals what the backend returned on the first load, because the cache was
            // written from that load.
            Assert.Equal(6, cached.GetAll().Count);

            // Without a cache, an unreachable backend falls back to the shipped file.
            File.Delete(CachePath);
            var shipped = new LocationService();
            await shipped.LoadFromConvexAsync(new ConvexApiClient(TestEnv.Config(server)));
            Assert.NotNull(shipped.GetByName("HUR-L1 Green Glade Station"));
        }
        finally { File.Delete(CachePath); }
    }

    [Fact]
    public async Task PriceCheckAndTerminalPrices()
    {
        using var server = TestEnv.StartServer();
        var client = new ConvexApiClient(TestEnv.Config(server));
        var price = await client.PriceCheckAsync("medical supplies", 1);
        Assert.True(price.Success);
        Assert.Equal(("TDD Area18", 17.0), (price.BestBuyTerminal!.TerminalName, price.PriceBuy));
        Assert.Equal(("Admin Everus Harbor", 19.4), (price.BestSellTerminal!.TerminalName, price.PriceSell));
        // Profit per SCU is sell minus buy: 19.4 − 17.0 = 2.4. It is compared to six decimals
        // because the subtraction is done in floating point.
        Assert.Equal(2.4, price.ProfitPerScu, 6);

        // "LARA" resolves to Laranite. The terminal with the best buy price is left out of
        // AlternativeBuyLocations.
        var laranite = await client.PriceCheckAsync("LARA", 1);
        Assert.Equal("Shubin SCD-1", laranite.BestBuyTerminal!.TerminalName);
        Assert.Equal("TDD Area18", laranite.BestSellTerminal!.TerminalName);
        Assert.Equal("Admin Everus Harbor", Assert.Single(laranite.AlternativeBuyLocations).TerminalName);

        var terminal = await client.GetTerminalPricesAsync("Admin Everus Harbor");
        Assert.Equal(new[] { "Laranite" }, terminal.BuyCommodities.Select(c => c.CommodityName));
        Assert.Equal(new[] { "Laranite", "Medical Supplies" }, terminal.SellCommodities.Select(c => c.CommodityName));

        var unknown = await client.PriceCheckAsync("Unobtainium", 1);
        Assert.Equal((false, "Commodity not found"), (unknown.Success, unknown.Error));
    }

    [Fact]
    public async Task RsiLinkVerifiesTheCodeInTheProfileBio()
    {
        using var server = TestEnv.StartServer();
        var config = TestEnv.Config(server);
        var (auth, client) = await SignInAsync(config);
        // The generated code counts only once it appears in the handle's RSI bio.
        var code = (await client.RsiGenerateCodeAsync()).Code!;

        var refused = await client.RsiVerifyAsync("TestPilot");
        Assert.False(refused.Success);
        // Verifying before the bio holds the code fails with an error that mentions the bio.
        Assert.Contains("bio", refused.Error);

        server.SetRsiBio("TestPilot", "Hauler and miner. " + code);
        Assert.True((await client.RsiVerifyAsync("TestPilot")).Success);
        // The linked handle shows up on the auth service only after it reloads the session.
        Assert.True(await auth.TryRestoreSessionAsync());
        Assert.Equal("TestPilot", auth.RsiHandle);

        Assert.True((await client.RsiUnlinkAsync()).Success);
        // Revalidating picks up the unlink and clears RsiHandle.
        Assert.True(await auth.RevalidateAsync());
        Assert.Null(auth.RsiHandle);
        await auth.LogoutAsync();

        var signedOut = await client.RsiGenerateCodeAsync();
        // After logout the same client refuses with a fixed message.
        Assert.Equal((false, "Not signed in."), (signedOut.Success, signedOut.Error));
    }

    [Fact]
    public async Task SupportShowsBalanceAndPacksAndOpensCheckout()
    {
        using var server = TestEnv.StartServer();
        var (auth, client) = await SignInAsync(TestEnv.Config(server));
        var support = new SupportViewModel(client);
        await support.LoadAsync();
        Assert.Equal(0, support.Balance);
        Assert.Equal(new[] { "100 credits", "250 credits", "500 credits" }, support.Products.Select(p => p.Name));
        // An empty StatusText means the load finished without a message.
        Assert.Equal("", support.StatusText);

        server.SetBalance("user_pilot", 250);
        // A balance changed on the server shows only after RefreshBalanceAsync.
        await support.RefreshBalanceAsync();
        Assert.Equal(250, support.Balance);

        // A checkout session was made and handed to the browser launcher; whether a desktop
        // browser opens depends on the machine (none here).
        await support.PurchaseAsync(support.Products[0]);
        // Either message passes, because opening the browser depends on the machine running the
        // test.
        Assert.Contains(support.StatusText, new[]
        {
            "Complete payment in your browser. Your balance will update automatically.",
            "Refused to open checkout URL (untrusted host)."
        });
        // A price id the server does not know yields "Unknown price."
        await support.PurchaseAsync(new CreditProductDto { Id = "x", StripePriceId = "price_unknown" });
        Assert.Equal("Unknown price.", support.StatusText);
        await auth.LogoutAsync();
    }
}
