/*
 * Runs the window for linking an RSI handle to the signed-in account. The user asks the server for
 * a code, enters a handle, and the server verifies it. Which of the two panels is shown depends
 * only on whether the auth service currently holds a non-empty handle. After a successful verify
 * or unlink, the session is restored so the handle is re-read before the panels are redrawn.
 * Status and error text are exclusive, so showing one hides the other.
 */
using System.Windows;
using System.Windows.Input;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel;

public partial class RsiLinkWindow : Window
{
    private readonly ConvexApiClient _convexClient;
    private readonly AuthService _authService;
    /// <summary>
    /// Holds the last generated code. It stays null until a generation succeeds, so copying does
    /// nothing before then.
    /// </summary>
    private string? _currentCode;

    public RsiLinkWindow(ConvexApiClient convexClient, AuthService authService)
    {
        InitializeComponent();
        _convexClient = convexClient;
        _authService = authService;
        // Runs once at construction so the window opens on the right panel for the current auth
        // state.
        UpdateUI();
    }

    private void UpdateUI()
    {
        var handle = _authService.RsiHandle;
        // A null or empty handle counts as unlinked.
        var isVerified = !string.IsNullOrEmpty(handle);

        VerifiedPanel.Visibility = isVerified ? Visibility.Visible : Visibility.Collapsed;
        LinkPanel.Visibility = isVerified ? Visibility.Collapsed : Visibility.Visible;

        if (isVerified)
        {
            VerifiedHandleText.Text = handle;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held down, hence the guard.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void GenerateCode_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks overlapping requests while the call is awaited; the finally
        // block re-enables it on success, error or exception.
        GenerateCodeButton.IsEnabled = false;
        ClearMessages();
        ShowStatus("Generating code...");

        try
        {
            var response = await _convexClient.RsiGenerateCodeAsync();

            // A reply that reports success but carries an empty code is treated as a failure. It
            // falls through to the server's error text or the default message.
            if (response.Success && !string.IsNullOrEmpty(response.Code))
            {
                _currentCode = response.Code;
                CodeText.Text = response.Code;
                // Steps two and three appear only once a code exists, and they stay visible if a
                // later generation fails.
                CodePanel.Visibility = Visibility.Visible;
                Step2Label.Visibility = Visibility.Visible;
                Step2Desc.Visibility = Visibility.Visible;
                Step3Label.Visibility = Visibility.Visible;
                HandleLabel.Visibility = Visibility.Visible;
                HandleTextBox.Visibility = Visibility.Visible;
                VerifyButton.Visibility = Visibility.Visible;
                // Removes the "Generating code..." status now that the code itself is on screen.
                ClearMessages();
            }
            else
            {
                ShowError(response.Error ?? "Failed to generate code.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
        }
        finally
        {
            GenerateCodeButton.IsEnabled = true;
        }
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_currentCode))
        {
            Clipboard.SetText(_currentCode);
            ShowStatus("Code copied to clipboard!");
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Trimming makes a whitespace-only entry count as empty, so it is rejected before any
        // request is sent.
        var handle = HandleTextBox.Text.Trim();
        if (string.IsNullOrEmpty(handle))
        {
            ShowError("Please enter your RSI handle.");
            return;
        }

        VerifyButton.IsEnabled = false;
        ClearMessages();
        ShowStatus("Checking RSI profile...");

        try
        {
            var response = await _convexClient.RsiVerifyAsync(handle);

            if (response.Success)
            {
                ShowStatus(response.Message ?? "Account verified!");
                // Refresh auth state to pick up new RSI handle
                await _authService.TryRestoreSessionAsync();
                // The handle was refreshed just above, so the verified panel replaces the link
                // panel here.
                UpdateUI();
            }
            else
            {
                ShowError(response.Error ?? "Verification failed.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
        }
        finally
        {
            VerifyButton.IsEnabled = true;
        }
    }

    private async void Unlink_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to unlink your RSI account?",
            "Unlink RSI Account",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, aborts before the server is
        // contacted.
        if (result != MessageBoxResult.Yes)
            return;

        UnlinkButton.IsEnabled = false;
        ClearMessages();

        try
        {
            var response = await _convexClient.RsiUnlinkAsync();

            if (response.Success)
            {
                // Restoring the session clears the stored handle, so the next UpdateUI switches
                // back to the link panel.
                await _authService.TryRestoreSessionAsync();
                UpdateUI();
                ShowStatus("RSI account unlinked.");
            }
            else
            {
                ShowError(response.Error ?? "Failed to unlink.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
        }
        finally
        {
            UnlinkButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Hides the error text so a stale failure is not shown beside the new status.
    /// </summary>
    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;
    }

    private void ClearMessages()
    {
        StatusText.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
