/*
 * The tray application's entry point. OnStartup builds every service, wires sign-in events, then
 * loads locations and restores the session. The tray menu opens each tool through Open or Create,
 * which keep one window per key in _windows. A closed window drops out of the dictionary, so the
 * next menu click builds it again, while a hidden one is shown again as it was.
 */
using System.Windows;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.ViewModels;
using Forms = System.Windows.Forms;

namespace DallaDex.Panel;

/// <summary>
/// The start: creates the services, restores the saved session, and puts a tray icon whose menu
/// opens every window. Each window is created once and shown again.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set in OnStartup before any menu item can be clicked; null! only silences the null warnings.
    /// </summary>
    private AuthService _auth = null!;
    private ConvexApiClient _convex = null!;
    private LocationService _locations = null!;
    private CargoGridDataService _grids = null!;
    private RouteOptimizationService _routes = null!;
    private MiningEquipmentService _equipment = null!;
    private ShipDataService _ships = null!;
    private SeenAnnouncementsService _seen = null!;
    private Forms.NotifyIcon _trayIcon = null!;
    private Forms.ToolStripMenuItem _signInItem = null!;
    /// <summary>
    /// Keys are names such as "Trade", or names with an id such as "Cargo:" plus the ship key.
    /// </summary>
    private readonly Dictionary<string, Window> _windows = new();

    /// <summary>
    /// The tray icon and the event handlers are set up before the awaits. The menu is therefore
    /// usable while locations load, and a sign-in that the restore triggers already updates the
    /// menu.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var config = ConvexConfig.Load();
        _auth = new AuthService(config);
        _convex = new ConvexApiClient(config, _auth);
        _locations = new LocationService();
        _grids = new CargoGridDataService();
        _routes = new RouteOptimizationService(_locations);
        _equipment = new MiningEquipmentService();
        _ships = new ShipDataService();
        _seen = new SeenAnnouncementsService();

        BuildTrayIcon();
        // Dispatcher.Invoke runs the handler on the UI thread, which the menu text and windows
        // need.
        _auth.LoggedIn += _ => Dispatcher.Invoke(OnSignInChanged);
        _auth.LoggedOut += () => Dispatcher.Invoke(OnSignInChanged);

        await _locations.LoadFromConvexAsync(_convex);
        await _auth.TryRestoreSessionAsync();
        // Called directly as well, to set the menu text when no sign-in event fired.
        OnSignInChanged();
    }

    private void BuildTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        // One item does both jobs: it signs out when someone is signed in, and otherwise opens the
        // sign-in window.
        _signInItem = new Forms.ToolStripMenuItem("Sign in", null, async (_, _) =>
        {
            if (_auth.IsAuthenticated) await _auth.LogoutAsync();
            else Open("SignIn", () => new SignInWindow(_auth));
        });
        menu.Items.Add(_signInItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quick Search", null, (_, _) =>
        {
            // Create rather than Open, because ShowNear shows the window itself, at the cursor.
            var search = (CommodityQuickSearchWindow)Create("QuickSearch", () =>
                new CommodityQuickSearchWindow { ConvexClient = _convex, LocationService = _locations });
            search.ShowNear(Forms.Cursor.Position.X, Forms.Cursor.Position.Y);
        });

        var cargo = new Forms.ToolStripMenuItem("Cargo Grid");
        // The ship submenu is built once, from the grid catalog as it is at startup.
        foreach (var ship in _grids.GetAll())
            cargo.DropDownItems.Add(ship.DisplayName, null, (_, _) => Open("Cargo:" + ship.ShipKey, () =>
            {
                var cargoVm = new CargoViewModel(_routes, _grids);
                // With no saved contracts, this plans with an empty list.
                cargoVm.PlanRoute(ship.ShipKey, SessionPersistenceService.LoadCargoContracts() ?? new List<CargoContract>());
                // When planning gave no sheet, a blank one with the ship's name and total capacity
                // stands in.
                var routeVm = new RouteSheetViewModel(cargoVm.RouteSheet ?? new CargoRouteSheet { ShipName = ship.DisplayName, MaxScu = ship.TotalScu });
                var grid = new CargoGridMiniWindow(cargoVm, routeVm);
                // The route window has its own key per ship, so closing it does not close the grid
                // window.
                grid.ShowRouteSheetRequested += (_, _) => Open("Route:" + ship.ShipKey, () => new RouteSheetWindow(routeVm));
                routeVm.ShowCargoGridRequested += () => { grid.Show(); grid.Activate(); };
                return grid;
            }));
        menu.Items.Add(cargo);

        menu.Items.Add("Trade", null, (_, _) => Open("Trade", () => new TradeMiniOverlayWindow(new TradeViewModel())));

        var mining = new Forms.ToolStripMenuItem("Mining");
        foreach (var ship in _equipment.GetMiningShips())
            mining.DropDownItems.Add(ship.Name, null, (_, _) => OpenMining(ship));
        menu.Items.Add(mining);

        menu.Items.Add("Asset Manager", null, (_, _) => Open("Assets", () => new AssetManagerWindow(_convex, _locations, _ships)));
        menu.Items.Add("Link RSI Account", null, (_, _) => Open("Rsi", () => new RsiLinkWindow(_convex, _auth)));
        menu.Items.Add("Support", null, (_, _) => OpenSupport());
        menu.Items.Add("About", null, async (_, _) => await OpenAboutAsync());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            // The icon is hidden and disposed before Shutdown, so it leaves the tray at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Shutdown();
        });

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "DallaDex",
            ContextMenuStrip = menu,
            Visible = true
        };
    }

    /// <summary>
    /// Names the signed-in user on the menu, and closes the Asset Manager: it loads one user's
    /// assets when first shown, so its next opening loads the current user's.
    /// </summary>
    private void OnSignInChanged()
    {
        _signInItem.Text = _auth.IsAuthenticated ? $"Sign out ({_auth.Email})" : "Sign in";
        // Closing removes it from _windows through the Closed handler, so the next open builds it
        // for the current user.
        if (_windows.TryGetValue("Assets", out var assets)) assets.Close();
    }

    private async void OpenMining(MiningShipData ship)
    {
        var key = "Mining:" + ship.Id;
        // The popout's key decides whether this is a first opening.
        bool isNew = !_windows.ContainsKey(key);
        // Only a first opening makes the loadout; later ones show the windows kept for it.
        var vm = isNew ? new MiningLoadoutViewModel(ship, _equipment) : null;
        // The factory runs only when no window is kept under the key, and on a first opening vm
        // has been made.
        Open(key, () => new EquipmentShoppingPopout(vm!));
        var list = (ShoppingListMiniWindow)Open(key + ":List", () => new ShoppingListMiniWindow());
        // A reused window already has its list bound and its handlers wired, so nothing more is
        // done.
        if (vm == null) return;
        list.BindToList(vm.ShoppingList);
        // Removing an item from the list window marks it owned in the loadout.
        list.ItemRemoved += (_, item) => vm.MarkOwned(item);
        var signatures = await _convex.GetMiningSignaturesAsync();
        // On a failed call the list simply shows no signatures.
        if (signatures.Success) list.SetSignatures(signatures.Signatures);
    }

    private void OpenSupport() => Open("Support", () => new SupportWindow(_convex));

    private async Task OpenAboutAsync()
    {
        // The same window is reused, but the user and the service are set again at each opening,
        // so it reflects whoever is signed in now.
        var about = (AboutWindow)Create("About", () =>
        {
            var window = new AboutWindow();
            window.SupportRequested += (_, _) => OpenSupport();
            return window;
        });
        about.UserId = _auth.UserId;
        about.SeenService = _seen;
        about.Show();
        about.Activate();
        // Fetched at every opening; a failed call leaves whatever the window showed before.
        var result = await _convex.GetAnnouncementsAsync();
        if (result.Success)
        {
            about.SetAnnouncements(result.Announcements);
            about.SetBackendVersion(result.BackendVersion);
        }
    }

    /// <summary>Shows the window kept under the key, creating it first if there is none.</summary>
    private Window Open(string key, Func<Window> create)
    {
        var window = Create(key, create);
        window.Show();
        window.Activate();
        return window;
    }

    /// <summary>The window kept under the key; a window that closed (rather than hid) is made anew.</summary>
    private Window Create(string key, Func<Window> create)
    {
        // A window that was only hidden is found here and returned unchanged.
        if (_windows.TryGetValue(key, out var window)) return window;
        window = create();
        // Dropping the key on Closed is what lets the next Open build a fresh window.
        window.Closed += (_, _) => _windows.Remove(key);
        _windows[key] = window;
        return window;
    }
}
