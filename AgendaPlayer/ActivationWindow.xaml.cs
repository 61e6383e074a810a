/*
 * Collects a license key in a modal dialog, normalizes it and asks the shared PlayerLicenseGuard
 * to open a seat with it. The dialog closes with DialogResult true only when the returned response
 * is Ok. A failed attempt keeps the window open and shows a message picked from the response
 * status, else the server message, else a generic text. Callers may prefill a key and pass an
 * error to show at once, as the startup retry path does.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using AgendaPlayer.Services;
using AgendaPlayer.Services.License;

namespace AgendaPlayer;

public partial class ActivationWindow : Window
{
    private readonly PlayerLicenseGuard _guard;
    /// <summary>
    /// Set before the awaited activation and cleared in finally, so a second click while a request
    /// is in flight is ignored.
    /// </summary>
    private bool _busy;

    public ActivationWindow(PlayerLicenseGuard guard, string? initialKey = null, string? error = null)
    {
        InitializeComponent();
        _guard = guard;
        if (!string.IsNullOrWhiteSpace(initialKey))
        {
            KeyBox.Text = initialKey;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            ShowError(error);
        }

        // Focus is given to the key box once the window has loaded.
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void TitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void ActivateClicked(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var key = PlayerLicenseLocalStore.NormalizeKey(KeyBox.Text);
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError(Loc.T("Loc.LicenseKeyRequired"));
            return;
        }

        _busy = true;
        ActivateButton.IsEnabled = false;
        StatusText.Visibility = Visibility.Collapsed;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the DialogResult, Close and
            // ShowError calls after it need.
            var result = await _guard.TryOpenAsync(key).ConfigureAwait(true);
            if (result.Ok)
            {
                DialogResult = true;
                Close();
                return;
            }

            ShowError(MapMessage(result));
        }
        finally
        {
            _busy = false;
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Status codes match exactly and case-sensitively; an unknown status falls to the server's
    /// Message when it has text, otherwise to the generic failure text.
    /// </summary>
    private static string MapMessage(PlayerSeatResponse result)
        => result.Status switch
        {
            "already_open" => Loc.T("Loc.LicenseAlreadyOpen"),
            "expired" => Loc.T("Loc.LicenseExpired"),
            "revoked" => Loc.T("Loc.LicenseRevoked"),
            "invalid" => Loc.T("Loc.LicenseInvalid"),
            "offline" => Loc.T("Loc.LicenseOffline"),
            _ when !string.IsNullOrWhiteSpace(result.Message) => result.Message!,
            _ => Loc.T("Loc.LicenseActivateFail"),
        };

    private void ShowError(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void WhatsAppClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://wa.me/15550100000") { UseShellExecute = true });
        }
        catch
        {
            AppDialog.Info(Loc.T("Loc.WhatsAppFail"), Loc.T("Loc.Contact"), this);
        }
    }

    private void StatusPageClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var url = PlayerLicenseConfig.StatusPageUrl;
            var key = PlayerLicenseLocalStore.NormalizeKey(KeyBox.Text);
            if (!string.IsNullOrWhiteSpace(key))
            {
                // The normalized key is URL-escaped and added as a query string; an empty box
                // leaves the configured URL unchanged.
                url += "?key=" + Uri.EscapeDataString(key);
            }

            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            AppDialog.Info(Loc.T("Loc.WebsiteFail"), Loc.T("Loc.Website"), this);
        }
    }
}
