using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DallaDex.Core.Models;
using DallaDex.Core.Services;
using DallaDex.Panel.Helpers;

namespace DallaDex.Panel;

public partial class AboutWindow : Window
{
    /// <summary>User id of the signed-in session, needed to resolve per-user read state.</summary>
    public string? UserId { get; set; }
    /// <summary>
    /// When null, IsUnread reports every row as read and MarkAllSeen records nothing.
    /// </summary>
    public SeenAnnouncementsService? SeenService { get; set; }

    /// <summary>
    /// Extended-style index and tool-window flag that Window_Loaded ORs into the native window,
    /// which keeps the window out of the taskbar and Alt+Tab.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    /// <summary>
    /// Raised only by Support_Click; subscribers decide what support means.
    /// </summary>
    public event EventHandler? SupportRequested;

    /// <summary>
    /// Bound once as ItemsSource in the constructor, so SetAnnouncements clears and refills this
    /// same instance rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<AnnouncementRowVm> _rows = new();

    public AboutWindow()
    {
        InitializeComponent();
        LoadLogo();
        LoadVersionInfo();
        UpdatesList.ItemsSource = _rows;
    }

    private void LoadLogo()
    {
        try
        {
            var uri = new Uri("pack://application:,,,/DallaDex.Panel;component/resources/logo.png", UriKind.Absolute);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            // OnLoad decodes the whole image at EndInit so nothing stays open afterwards, and
            // Freeze makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            LogoImage.Source = bitmap;
        }
        catch
        {
            // Hide the logo element so no grey placeholder box appears.
            LogoImage.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadVersionInfo()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var versionStr = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "";
        VersionText.Text = versionStr;
        CopyrightText.Text = $"© {DateTime.Now.Year} SC DataHub. All rights reserved.";
    }

    /// <summary>Appends the connected backend's version to the header line, e.g. "v1.0.21  (platform v2.0.20)".</summary>
    public void SetBackendVersion(string backendVersion)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var panel = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "";
        // Rebuilds the whole line and writes backendVersion as given, so "2.0.20" yields "v1.0.21
        // (platform 2.0.20)".
        VersionText.Text = panel + "  (platform " + backendVersion + ")";
    }

    // ── Updates tab ──────────────────────────────────────────────────────────

    public void SetAnnouncements(IReadOnlyList<AnnouncementDto> items)
    {
        _rows.Clear();
        foreach (var a in items)
        {
            _rows.Add(new AnnouncementRowVm(a, IsUnread(a.Id)));
        }

        // An empty list shows the placeholder text instead of a blank panel.
        UpdatesEmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshUnreadDot();
    }

    private bool IsUnread(string id) => SeenService?.IsUnread(UserId, id) ?? false;

    private void RefreshUnreadDot()
    {
        bool any = false;
        foreach (var row in _rows)
        {
            if (row.IsUnread) { any = true; break; }
        }
        UpdatesTabUnreadDot.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Opening the Updates tab counts as "seen" - clears every unread announcement.</summary>
    private void MarkAllSeen()
    {
        if (SeenService is null || string.IsNullOrEmpty(UserId)) return;
        // Ids are copied into a list before any flags are cleared below, so the set passed to
        // MarkSeen cannot change while it is being used.
        var unread = _rows.Where(r => r.IsUnread).Select(r => r.Id).ToList();
        if (unread.Count == 0) return;

        SeenService.MarkSeen(UserId, unread);
        foreach (var row in _rows)
        {
            if (row.IsUnread) row.IsUnread = false;
        }
        RefreshUnreadDot();
    }

    private void InfoTab_Click(object sender, RoutedEventArgs e)
    {
        InfoTab.IsChecked = true;
        UpdatesTab.IsChecked = false;
        InfoPanel.Visibility = Visibility.Visible;
        UpdatesPanel.Visibility = Visibility.Collapsed;
    }

    private void UpdatesTab_Click(object sender, RoutedEventArgs e)
    {
        InfoTab.IsChecked = false;
        UpdatesTab.IsChecked = true;
        InfoPanel.Visibility = Visibility.Collapsed;
        UpdatesPanel.Visibility = Visibility.Visible;
        MarkAllSeen();
    }

    private void AnnouncementHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AnnouncementRowVm row)
        {
            // Each click on a header toggles only that row's expanded state.
            row.IsExpanded = !row.IsExpanded;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns only after the mouse button is released, so Save records the position
        // where the window was dropped; double-clicks skip both calls.
        if (e.ClickCount == 1)
        {
            DragMove();
            WindowPlacement.Save("About", this);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        WindowPlacement.Save("About", this);
        // Hiding keeps the instance alive, so its rows and state survive until the window is shown
        // again.
        Hide();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The native handle exists by Loaded, and the existing extended style is kept with the
        // tool-window bit added on top.
        var helper = new WindowInteropHelper(this);
        var exStyle = GetWindowLong(helper.Handle, GWL_EXSTYLE);
        SetWindowLong(helper.Handle, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
    }

    private void Support_Click(object sender, MouseButtonEventArgs e)
    {
        SupportRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Terms_Click(object sender, MouseButtonEventArgs e)
    {
        OpenUrl("https://vendor.example/terms");
    }

    private void Privacy_Click(object sender, MouseButtonEventArgs e)
    {
        OpenUrl("https://vendor.example/privacy");
    }

    private void Email_Click(object sender, MouseButtonEventArgs e)
    {
        OpenUrl("mailto:info@vendor.example");
    }

    private void Website_Click(object sender, MouseButtonEventArgs e)
    {
        OpenUrl("https://vendor.example");
    }

    private static void OpenUrl(string url) => SafeUrlLauncher.TryOpen(url, "vendor.example");
}
