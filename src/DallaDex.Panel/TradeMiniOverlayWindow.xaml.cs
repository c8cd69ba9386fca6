/*
 * A small overlay over a shared TradeViewModel that stays out of alt+tab and, when clicked, does
 * not take focus from the active window unless the click lands in a TextBox. OnSourceInitialized
 * sets the extended styles and installs WndProc. WndProc clears NOACTIVATE for TextBox clicks, and
 * OnDeactivated sets it again, so the flag toggles between the two. Clicking a route row sets the
 * view model's editing index, and ShowFull asks it to switch views. The position is saved under
 * "TradeMini" after a drag, on return to Normal state and on close.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using DallaDex.Panel.ViewModels;
using DallaDex.Core.Models;

namespace DallaDex.Panel;

public partial class TradeMiniOverlayWindow : Window
{
    private readonly TradeViewModel _viewModel;
    /// <summary>
    /// Stays zero until OnSourceInitialized sets it; OnDeactivated checks for that before touching
    /// styles.
    /// </summary>
    private IntPtr _hwnd;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_NOACTIVATE = 3;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public TradeMiniOverlayWindow(TradeViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        _hwnd = new WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
        // The style change is made here rather than in the constructor because the window handle
        // exists only once the source is initialized.
        SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);

        // Hook window messages to control activation
        HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);

        // Position: restore from saved, else center top of primary screen
        if (!Helpers.WindowPlacement.Restore("TradeMini", this))
        {
            var workArea = SystemParameters.WorkArea;
            // Centers horizontally using the window's Width: a 1920-wide work area with Width 400
            // gives Left 760, and a height of 1000 gives Top 70.
            Left = (workArea.Width - Width) / 2;
            Top = workArea.Height * 0.07;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Windows sends WM_MOUSEACTIVATE when an inactive window is clicked; the reply decides
        // whether the click activates it.
        if (msg == WM_MOUSEACTIVATE)
        {
            // Check if the click target is a TextBox — if so, allow activation
            var pt = Mouse.GetPosition(this);
            // Hit-tests the pointer position relative to this window; if nothing is hit, the code
            // falls through and activation is blocked.
            var hit = VisualTreeHelper.HitTest(this, pt);
            if (hit?.VisualHit is DependencyObject element)
            {
                var textBox = FindParentTextBox(element);
                if (textBox is not null)
                {
                    // Remove NOACTIVATE so the window can take focus for text input
                    int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                    // Clears only the NOACTIVATE bit and leaves the tool-window bit set.
                    SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle & ~WS_EX_NOACTIVATE);

                    // Activate and focus the textbox
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                    {
                        // Queued at Input priority, so it runs after this hook has returned and
                        // activation has gone through.
                        Activate();
                        textBox.Focus();
                        Keyboard.Focus(textBox);
                    });
                    return IntPtr.Zero; // Allow activation
                }
            }

            // Not a TextBox — block activation (keep game focused)
            handled = true;
            return new IntPtr(MA_NOACTIVATE);
        }

        return IntPtr.Zero;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Restore NOACTIVATE when window loses focus
        if (_hwnd != IntPtr.Zero)
        {
            int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
            SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);
        }
    }

    private static System.Windows.Controls.TextBox? FindParentTextBox(DependencyObject element)
    {
        var current = element;
        // Walks up the visual parents; clicking an inner element of a TextBox template finds the
        // TextBox, and reaching the root returns null.
        while (current is not null)
        {
            if (current is System.Windows.Controls.TextBox tb)
                return tb;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Save position when back in normal state
        if (WindowState == WindowState.Normal)
            Helpers.WindowPlacement.Save("TradeMini", this);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            DragMove();
            Helpers.WindowPlacement.Save("TradeMini", this);
        }
    }

    private void RouteItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is TradeRouteEntry entry)
        {
            // Select this route for editing
            var index = _viewModel.ActiveRoutes.IndexOf(entry);
            // An entry not found in ActiveRoutes returns -1 and leaves the editing index as it
            // was.
            if (index >= 0)
                _viewModel.EditingRouteIndex = index;
        }
    }

    private void ShowFull_Click(object sender, RoutedEventArgs e)
    {
        // Ask the view model to toggle back to the full view
        _viewModel.RequestToggleView();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Helpers.WindowPlacement.Save("TradeMini", this);
        Hide();
    }

    /// <summary>
    /// Runs before the text is inserted; if any typed character is not a digit, '.' or ',', the
    /// whole input is dropped, so "12a" adds nothing.
    /// </summary>
    private void NumericOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Allow digits, decimal point, and comma
        e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '.' || c == ',');
    }
}
