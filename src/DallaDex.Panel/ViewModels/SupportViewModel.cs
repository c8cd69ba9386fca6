/*
 * Shows the user's credit balance and the credit packs on offer, and starts checkout for a chosen
 * pack through ConvexApiClient. LoadAsync fetches balance and products concurrently and fills the
 * bound properties. RefreshBalanceAsync re-reads only the balance and ignores failures.
 * PurchaseAsync asks for a checkout session and opens its URL, reporting each outcome in
 * StatusText. A pending product id blocks overlapping purchases.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel.ViewModels;

public class SupportViewModel : INotifyPropertyChanged
{
    private readonly ConvexApiClient _convexClient;
    private readonly string _webAppUrl;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int Balance
    {
        get => _balance;
        set { _balance = value; Notify(); }
    }

    public int GiftedCredits
    {
        get => _giftedCredits;
        set { _giftedCredits = value; Notify(); }
    }

    public int PurchasedCredits
    {
        get => _purchasedCredits;
        set { _purchasedCredits = value; Notify(); }
    }

    public ObservableCollection<CreditProductDto> Products { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; Notify(); }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; Notify(); }
    }

    /// <summary>
    /// Empty when there is no expiry or no gifted credits, which also makes HasGiftedExpiry false.
    /// The millisecond Unix time becomes a zero-offset value before formatting.
    /// </summary>
    public string GiftedExpiryDisplay =>
        _giftedExpiresAt.HasValue && _giftedCredits > 0
            ? $"expires {DateTimeOffset.FromUnixTimeMilliseconds(_giftedExpiresAt.Value):d MMM}"
            : "";

    public bool HasGiftedExpiry => !string.IsNullOrEmpty(GiftedExpiryDisplay);

    /// <summary>
    /// The web app URL is only passed along when creating a checkout session.
    /// </summary>
    public SupportViewModel(ConvexApiClient convexClient, string webAppUrl = "https://webapp.example")
    {
        _convexClient = convexClient;
        _webAppUrl = webAppUrl;
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        StatusText = "Loading...";
        try
        {
            var balanceTask = _convexClient.GetCreditBalanceAsync();
            var productsTask = _convexClient.GetCreditProductsAsync();

            // If either request throws, the await rethrows, so neither result is applied and the
            // catch sets the error text.
            await Task.WhenAll(balanceTask, productsTask);

            var balance = await balanceTask;
            // A null or unsuccessful balance keeps the previous values. The expiry properties are
            // computed from fields, so they are raised by hand.
            if (balance?.Success == true)
            {
                Balance = balance.Balance;
                GiftedCredits = balance.GiftedCredits;
                PurchasedCredits = balance.PurchasedCredits;
                _giftedExpiresAt = balance.GiftedCreditsExpiresAt;
                Notify(nameof(GiftedExpiryDisplay));
                Notify(nameof(HasGiftedExpiry));
            }

            var products = await productsTask;
            // The list is cleared before success is checked, so an unsuccessful response leaves it
            // empty and shows the no-packs message.
            Products.Clear();
            if (products?.Success == true)
            {
                foreach (var p in products.Products.OrderBy(p => p.SortOrder))
                    Products.Add(p);
            }

            StatusText = Products.Count > 0 ? "" : "No credit packs available right now.";
        }
        catch (Exception ex)
        {
            StatusText = "Failed to load: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task PurchaseAsync(CreditProductDto product)
    {
        // A call made while another purchase is still awaiting returns without changing
        // StatusText.
        if (_purchasingProductId != null) return;
        _purchasingProductId = product.Id;
        StatusText = "Opening payment page...";

        try
        {
            var session = await _convexClient.CreateCheckoutSessionAsync(
                product.StripePriceId, _webAppUrl);

            if (!string.IsNullOrEmpty(session?.Url))
            {
                // A false result from the launcher gives the refusal message instead of the
                // payment prompt.
                if (SafeUrlLauncher.TryOpen(session.Url))
                    StatusText = "Complete payment in your browser. Your balance will update automatically.";
                else
                    StatusText = "Refused to open checkout URL (untrusted host).";
            }
            else
            {
                // A missing session or empty URL falls back to the session's error text or a fixed
                // message.
                StatusText = session?.Error ?? "Failed to create checkout session.";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed attempt does not block later purchases.
            _purchasingProductId = null;
        }
    }

    public async Task RefreshBalanceAsync()
    {
        try
        {
            var balance = await _convexClient.GetCreditBalanceAsync();
            if (balance?.Success == true)
            {
                Balance = balance.Balance;
                GiftedCredits = balance.GiftedCredits;
                PurchasedCredits = balance.PurchasedCredits;
                _giftedExpiresAt = balance.GiftedCreditsExpiresAt;
                Notify(nameof(GiftedExpiryDisplay));
                Notify(nameof(HasGiftedExpiry));
            }
        }
        catch { }
    }

    private int _balance;
    private int _giftedCredits;
    private int _purchasedCredits;
    private long? _giftedExpiresAt;
    /// <summary>
    /// These start in the loading state, so the view shows it before LoadAsync is called.
    /// </summary>
    private bool _isLoading = true;
    private string _statusText = "Loading...";
    private string? _purchasingProductId;
}
