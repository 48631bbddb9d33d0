/*
 * A WPF login dialog that checks the typed email, password and age box, then hands email sign-in,
 * sign-up or Google sign-in to the auth service; success sets DialogResult to true, which closes a
 * window shown with ShowDialog. The _isSignUp flag picks between sign-in and sign-up and is
 * changed only through SetMode, so the labels and the confirm-password panel stay in step with it.
 * The _busy flag, set through SetBusy, stops a second request while one is awaited. Closing the
 * window signals the token of any pending Google sign-in.
 */
using System.Diagnostics;
using System.Windows;
using VenomAI.Services;

namespace VenomAI;

public partial class LoginWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SupabaseAuthService _auth;
    private bool _isSignUp;
    /// <summary>
    /// Set only by SetBusy; both handlers return at once while it is true, so a double click cannot
    /// start a second request during an await.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while SignInWithGoogleAsync is awaited, so OnClosed has something to cancel
    /// only then.
    /// </summary>
    private CancellationTokenSource? _googleSignInCancellation;

    public LoginWindow(
        AppSettings settings,
        SupabaseAuthService auth,
        string? startupMessage = null)
    {
        InitializeComponent();

        _settings = settings;
        _auth = auth;
        EmailBox.Text = settings.SupabaseUserEmail;

        if (!string.IsNullOrWhiteSpace(startupMessage))
        {
            StatusText.Text = startupMessage;
        }
    }

    private async void Submit_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The email is trimmed but the password is passed as typed, so its leading and trailing
        // spaces are kept.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(password))
        {
            StatusText.Text =
                "Enter your email address and password.";

            return;
        }

        if (_isSignUp &&
            password != ConfirmPasswordBox.Password)
        {
            StatusText.Text =
                "The passwords do not match.";

            return;
        }

        // IsChecked is a bool?, so a null state counts as unchecked.
        if (!(AgeConfirmationCheckBox.IsChecked ?? false))
        {
            StatusText.Text =
                "You must confirm that you are at least 16 to use Venom Copilot.";

            AgeConfirmationCheckBox.Focus();
            return;
        }

        SetBusy(true);

        try
        {
            if (_isSignUp)
            {
                var response =
                    await _auth.SignUpWithPasswordAsync(email, password, _settings);

                // SetMode must run before the status text is set, because it clears StatusText;
                // the early return skips DialogResult, but the finally block still ends the busy
                // state.
                if (response.EmailConfirmationRequired)
                {
                    SetMode(false);

                    StatusText.Text =
                        "Check your email for a verification link, then sign in here.";

                    return;
                }
            }
            else
            {
                await _auth.SignInWithPasswordAsync(email, password, _settings);
            }

            DialogResult = true;
        }
        catch (SupabaseAuthException ex)
            when (ex.Message.Contains(
                      "email not confirmed",
                      StringComparison.OrdinalIgnoreCase) ||
                  ex.Message.Contains(
                      "email_not_confirmed",
                      StringComparison.OrdinalIgnoreCase))
        {
            // The filter matches either wording of the unconfirmed-email error, ignoring case;
            // every other error falls to the general catch and shows its raw message.
            StatusText.Text =
                "Confirm your email using the verification link before signing in.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ModeToggle_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetMode(!_isSignUp);
    }

    private async void Google_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (!(AgeConfirmationCheckBox.IsChecked ?? false))
        {
            StatusText.Text =
                "You must confirm that you are at least 16 to use Venom Copilot.";

            AgeConfirmationCheckBox.Focus();
            return;
        }

        // The source is disposed when the method exits, after the finally block has cleared the
        // field, so OnClosed never sees a disposed source.
        using var cancellation = new CancellationTokenSource();
        _googleSignInCancellation = cancellation;

        SetBusy(true);

        StatusText.Text =
            "Complete Google sign-in in your browser. You can close the browser tab when it returns to this app.";

        try
        {
            await _auth.SignInWithGoogleAsync(
                _settings,
                cancellation.Token);

            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // The user closed the login window while waiting for the browser.
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _googleSignInCancellation = null;

            // IsVisible is false once the window has closed, either on success through
            // DialogResult or through OnClosed, so the controls are left alone then.
            if (IsVisible)
            {
                SetBusy(false);
            }
        }
    }

    private void SetMode(bool signUp)
    {
        _isSignUp = signUp;

        HeadingText.Text =
            signUp
                ? "Create your account"
                : "Sign in to your account";

        SubmitButton.Content =
            signUp
                ? "Create account"
                : "Sign in";

        ModeToggleButton.Content =
            signUp
                ? "Back to sign in"
                : "Create an account";

        ConfirmPasswordPanel.Visibility =
            signUp
                ? Visibility.Visible
                : Visibility.Collapsed;

        // Every mode switch unticks the age box and clears both passwords, so they must be entered
        // again.
        AgeConfirmationCheckBox.IsChecked = false;
        ConfirmPasswordBox.Clear();
        PasswordBox.Clear();
        StatusText.Text = "";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Signals the token passed to the pending Google sign-in, if one is running.
        _googleSignInCancellation?.Cancel();
        base.OnClosed(e);
    }

    private void PrivacyPolicy_RequestNavigate(
        object sender,
        System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link in the default browser; setting Handled stops the Hyperlink from also
        // trying to navigate itself.
        Process.Start(
            new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });

        e.Handled = true;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitButton.IsEnabled = !busy;
        GoogleButton.IsEnabled = !busy;
        ModeToggleButton.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
        // Once busy ends, the label is rebuilt from _isSignUp so it matches the current mode.
        SubmitButton.Content =
            busy
                ? "Please wait…"
                : _isSignUp
                    ? "Create account"
                    : "Sign in";
    }
}
