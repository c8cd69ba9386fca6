/*
 * Hosts the SupportViewModel as the DataContext and passes button clicks on to it: refreshing the
 * balance and buying the CreditProductDto held in a button's Tag. On Loaded it adds the
 * tool-window style so the window stays out of alt+tab, then starts loading data without awaiting
 * it. Close only hides the window, so the same instance and view model can be shown again.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using DallaDex.Core.Services;
using DallaDex.Panel.ViewModels;
using DallaDex.Core.Models;

namespace DallaDex.Panel;

public partial class SupportWindow : Window
{
    private readonly SupportViewModel _viewModel;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    public SupportWindow(ConvexApiClient convexClient, string webAppUrl = "https://webapp.example")
    {
        InitializeComponent();
        _viewModel = new SupportViewModel(convexClient, webAppUrl);
        DataContext = _viewModel;
    }

    public async Task LoadAsync()
    {
        await _viewModel.LoadAsync();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshBalanceAsync();
    }

    private async void BuyPack_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose Tag is not a CreditProductDto do nothing.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is CreditProductDto product)
        {
            await _viewModel.PurchaseAsync(product);
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Remove from alt+tab list
        var hwnd = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing keeps the existing extended style bits and adds only the tool-window flag; the
        // handle exists by Loaded.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);

        // Load data
        _ = LoadAsync();
    }
}
