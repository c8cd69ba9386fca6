/*
 * A thin client for the backend. Every public call goes through PostAsync, which sends a JSON
 * body, adds the bearer token if one is set, and reads the answer into the named response type.
 * Errors never throw out of it: a failure status, an unreadable body or any exception becomes a
 * response with Success false and an Error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Calls the backend's HTTP API at ConvexConfig.Url: POST JSON camelCase with the signed-in
/// session's bearer token. An HTTP or transport failure comes back as Success == false, with the
/// server's error where it sent one.
/// </summary>
public sealed class ConvexApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly AuthService? _authService;
    private readonly JsonSerializerOptions _jsonOptions;

    public ConvexApiClient(ConvexConfig config, AuthService? authService = null)
    {
        _baseUrl = config.Url.TrimEnd('/');
        _authService = authService;
        // A request that runs past 15 seconds throws inside PostAsync and comes back as a failed
        // response.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Outgoing property names become camelCase: AssetDto.ItemName is sent as itemName. Reading
        // is case-insensitive, so either casing from the server fills the properties.
        _jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
    }

    public Task<CargoLocationsResponse> GetCargoLocationsAsync() => PostAsync<CargoLocationsResponse>("/api/cargo-locations");
    public Task<CommodityListResponse> GetCommoditiesAsync() => PostAsync<CommodityListResponse>("/api/commodities");
    public Task<TerminalListResponse> GetTerminalsAsync() => PostAsync<TerminalListResponse>("/api/terminals");

    public Task<PriceCheckResponse> PriceCheckAsync(string commodityName, int scu)
        => PostAsync<PriceCheckResponse>("/api/price-check", new { commodityName, scu });

    public Task<TerminalPricesResponse> GetTerminalPricesAsync(string terminalName)
        => PostAsync<TerminalPricesResponse>("/api/terminal-prices", new { terminalName });

    public Task<RsiCodeResponse> RsiGenerateCodeAsync() => PostAsync<RsiCodeResponse>("/api/rsi/generate-code");
    public Task<RsiVerifyResponse> RsiVerifyAsync(string handle) => PostAsync<RsiVerifyResponse>("/api/rsi/verify", new { handle });
    public Task<RsiVerifyResponse> RsiUnlinkAsync() => PostAsync<RsiVerifyResponse>("/api/rsi/unlink");

    public Task<CreditBalanceResponse> GetCreditBalanceAsync() => PostAsync<CreditBalanceResponse>("/api/credits/balance");
    public Task<CreditProductsResponse> GetCreditProductsAsync() => PostAsync<CreditProductsResponse>("/api/credits/products");

    public Task<CheckoutSessionResponse> CreateCheckoutSessionAsync(string priceId, string returnUrl)
        => PostAsync<CheckoutSessionResponse>("/api/credits/checkout", new { priceId, returnUrl });

    /// <summary>Announcements, and the backend's version.</summary>
    public Task<AnnouncementsResponse> GetAnnouncementsAsync() => PostAsync<AnnouncementsResponse>("/api/announcements");
    public Task<MiningSignaturesResponse> GetMiningSignaturesAsync() => PostAsync<MiningSignaturesResponse>("/api/mining-signatures");

    /// <summary>The signed-in user's assets.</summary>
    public Task<AssetsResponse> GetAssetsAsync() => PostAsync<AssetsResponse>("/api/assets/list");
    /// <summary>
    /// Sends the whole AssetDto as the body, its Id included.
    /// </summary>
    public Task<AssetsResponse> AddAssetAsync(AssetDto asset) => PostAsync<AssetsResponse>("/api/assets/add", asset);
    public Task<AssetsResponse> DeleteAssetAsync(string id) => PostAsync<AssetsResponse>("/api/assets/delete", new { id });

    private async Task<T> PostAsync<T>(string path, object? body = null) where T : ApiResponse, new()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
            // A call with no body still sends an empty JSON object, {}.
            request.Content = JsonContent.Create(body ?? new { }, options: _jsonOptions);
            // The token is read at every call, so a sign-in or sign-out takes effect on the next
            // request without rebuilding the client.
            var token = _authService?.Token;
            if (token != null)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            // The body is read even on an error status, to pick up the server's own Error. A body
            // that is not valid JSON is ignored, and result stays null.
            T? result = null;
            try { result = await response.Content.ReadFromJsonAsync<T>(_jsonOptions); }
            catch { }

            // Both a 2xx status and a parsed body are needed. A 2xx answer whose JSON says Success
            // false is returned as it is.
            if (response.IsSuccessStatusCode && result != null) return result;
            // For a 500 with no readable body, Error is "Request failed (HTTP 500).".
            return new T { Success = false, Error = result?.Error ?? $"Request failed (HTTP {(int)response.StatusCode})." };
        }
        catch (Exception ex)
        {
            // Covers connection failures and timeouts, so the caller only needs to check Success.
            return new T { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Disposing releases the shared HttpClient, so no call may be made afterward.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
