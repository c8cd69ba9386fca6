/*
 * Signs the user in through AuthService with the trimmed email and the password, closing the
 * window on success and otherwise showing the returned error or a fallback.
 */
using System.Windows;
using DallaDex.Core.Services;

namespace DallaDex.Panel;

/// <summary>Email and password sign-in; shows the error AuthService gives.</summary>
public partial class SignInWindow : Window
{
    private readonly AuthService _authService;

    public SignInWindow(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Stays disabled until the awaited login ends, so repeated clicks start no second request.
        SignInButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            var result = await _authService.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
            if (result.Success) Close();
            else ErrorText.Text = result.Error ?? "Sign-in failed.";
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not reach the server: " + ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }
}
