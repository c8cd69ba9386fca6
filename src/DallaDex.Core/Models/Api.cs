/*
 * Plain data shapes for the backend's JSON answers. Every response type derives from ApiResponse,
 * so each carries Success and Error. ConvexApiClient reads each one back in a generic way, and on
 * failure it builds an empty one with new(). Because every list property starts as an empty list,
 * a failed or partial answer still gives callers empty collections rather than null ones.
 */
namespace DallaDex.Core.Models;

/// <summary>Every backend answer: Success, and the server's error when it failed.</summary>
public class ApiResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// One cargo location as the backend sends it. X, Y, ParentChain, OrbitId and the amenity lists are
/// nullable, so they stay null when the server leaves them out.
/// </summary>
public class CargoLocationDto
{
    public string Name { get; set; } = "";
    public string System { get; set; } = "";
    public string NavIcon { get; set; } = "";
    public string? ParentName { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public List<string>? ParentChain { get; set; }
    public int? OrbitId { get; set; }
    public List<string>? LandingPads { get; set; }
    public List<string>? Hangars { get; set; }
    public List<string>? CargoFacilities { get; set; }
    public List<string>? AllAmenities { get; set; }
}

public class CargoLocationsResponse : ApiResponse
{
    /// <summary>
    /// Starts empty, so a failed call still gives an empty list rather than null.
    /// </summary>
    public List<CargoLocationDto> Locations { get; set; } = new();
}

public class CommodityDto
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Returning Name lets a list or combo box that shows items by ToString display the commodity's
    /// name.
    /// </summary>
    public override string ToString() => Name;
}

public class TerminalDto
{
    public string Name { get; set; } = "";
    public string Fullname { get; set; } = "";
    public string? PlanetName { get; set; }
    public string? MoonName { get; set; }
    public string? CityName { get; set; }
    /// <summary>
    /// As with commodities, a list shows the terminal by its short Name; Fullname and the place
    /// fields stay for other uses.
    /// </summary>
    public override string ToString() => Name;
}

public class CommodityListResponse : ApiResponse
{
    public List<CommodityDto> Commodities { get; set; } = new();
}

public class TerminalListResponse : ApiResponse
{
    public List<TerminalDto> Terminals { get; set; } = new();
}

/// <summary>A price at one terminal.</summary>
public class TerminalPriceDto
{
    public string TerminalName { get; set; } = "";
    public string DisplayLocation { get; set; } = "";
    public double Price { get; set; }
}

/// <summary>
/// A price check for one commodity. BestBuyTerminal and BestSellTerminal are nullable, so a
/// commodity with no known terminal can still come back as a success.
/// </summary>
public class PriceCheckResponse : ApiResponse
{
    public CommodityDto? Commodity { get; set; }
    public double PriceBuy { get; set; }
    public double PriceSell { get; set; }
    public TerminalPriceDto? BestBuyTerminal { get; set; }
    public TerminalPriceDto? BestSellTerminal { get; set; }
    public double ProfitPerScu { get; set; }
    /// <summary>
    /// The alternative lists start empty and stay empty when the server sends none.
    /// </summary>
    public List<TerminalPriceDto> AlternativeBuyLocations { get; set; } = new();
    public List<TerminalPriceDto> AlternativeSellLocations { get; set; } = new();
    public string Freshness { get; set; } = "";
    public string Confidence { get; set; } = "";
}

public class CommodityPriceDto
{
    public string CommodityName { get; set; } = "";
    public double Price { get; set; }
}

public class TerminalPricesResponse : ApiResponse
{
    /// <summary>
    /// Stays "" on a failed call, because the client then builds the response with new().
    /// </summary>
    public string TerminalName { get; set; } = "";
    public string TerminalLocation { get; set; } = "";
    public List<CommodityPriceDto> BuyCommodities { get; set; } = new();
    public List<CommodityPriceDto> SellCommodities { get; set; } = new();
}

public class RsiCodeResponse : ApiResponse
{
    public string? Code { get; set; }
}

public class RsiVerifyResponse : ApiResponse
{
    public string? Message { get; set; }
}

/// <summary>
/// Balance, GiftedCredits and PurchasedCredits are three separate fields taken as the server sends
/// them; the code does not compute or check one from the others.
/// </summary>
public class CreditBalanceResponse : ApiResponse
{
    public int Balance { get; set; }
    public int GiftedCredits { get; set; }
    public int PurchasedCredits { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long? GiftedCreditsExpiresAt { get; set; }
}

public class CreditProductDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string StripePriceId { get; set; } = "";
    public int Credits { get; set; }
    public int SortOrder { get; set; }
}

public class CreditProductsResponse : ApiResponse
{
    public List<CreditProductDto> Products { get; set; } = new();
}

public class CheckoutSessionResponse : ApiResponse
{
    public string? Url { get; set; }
}

public class AnnouncementDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

public class AnnouncementsResponse : ApiResponse
{
    public List<AnnouncementDto> Announcements { get; set; } = new();
    /// <summary>
    /// App passes this to the About window along with the announcements.
    /// </summary>
    public string BackendVersion { get; set; } = "";
}

public class MiningSignaturesResponse : ApiResponse
{
    public List<MiningSignatureDto> Signatures { get; set; } = new();
}

public class AssetDto
{
    public string Id { get; set; } = "";
    public string ItemName { get; set; } = "";
    public int Quantity { get; set; }
    public string Location { get; set; } = "";
    public string? SubLocation { get; set; }
    /// <summary>
    /// For ItemName "Ore", Quantity 3 and Location "Port", this gives "Ore ×3 @ Port"; with
    /// SubLocation "Bay" it adds " / Bay". A null or empty SubLocation adds nothing.
    /// </summary>
    public override string ToString() => $"{ItemName} ×{Quantity} @ {Location}" + (string.IsNullOrEmpty(SubLocation) ? "" : $" / {SubLocation}");
}

public class AssetsResponse : ApiResponse
{
    public List<AssetDto> Assets { get; set; } = new();
}

/// <summary>A crafting blueprint as the mission blueprint pool returns it.</summary>
public class BlueprintDto
{
    /// <summary>
    /// Kept as a string, not System.Guid, so any value the server sends is read as it is.
    /// </summary>
    public string Guid { get; set; } = "";
    public string? DisplayName { get; set; }
}
