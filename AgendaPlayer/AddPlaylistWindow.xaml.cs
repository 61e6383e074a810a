/*
 * Adds a new SavedPlaylist or edits the one passed in, for either an Xtream login or an M3U
 * source. The radio buttons switch the visible input panel. Test logs in or loads the list with a
 * fresh HTTP client and a 30 second limit, and remembers a successful Xtream login so Save can
 * copy its expiry and status. Save validates, writes the fields onto the edited object itself
 * rather than a copy, sets Result and closes with DialogResult true. When editing, an empty
 * password box keeps the stored password.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class AddPlaylistWindow : Window
{
    /// <summary>
    /// Null when adding; otherwise the instance that Save modifies in place.
    /// </summary>
    private readonly SavedPlaylist? _existing;
    /// <summary>
    /// Holds the last successful Xtream test; cleared on any failed or M3U test and on any edit of
    /// the server, user or password, so Save never copies expiry or status from a stale login.
    /// </summary>
    private XtreamSession? _testedSession;

    /// <summary>
    /// Set only by a successful Save; when editing it is the same instance given to the
    /// constructor.
    /// </summary>
    public SavedPlaylist? Result { get; private set; }

    public AddPlaylistWindow(SavedPlaylist? existing = null)
    {
        InitializeComponent();
        _existing = existing;

        if (existing is null)
        {
            NameBox.Text = Loc.T("Loc.MyPlaylist");
            return;
        }

        Title = Loc.T("Loc.EditPlaylist");
        TitleBarText.Text = Loc.T("Loc.EditPlaylist");
        DialogTitle.Text = Loc.T("Loc.EditPlaylist");
        DialogSubtitle.Text = Loc.T("Loc.EditPlaylistSubtitle");
        NameBox.Text = existing.Name;
        // The hint is shown in edit mode because an empty password box keeps the stored password,
        // as ResolvePassword shows.
        PasswordHint.Visibility = Visibility.Visible;

        if (existing.Kind == PlaylistKind.M3u)
        {
            M3uRadio.IsChecked = true;
            M3uBox.Text = existing.Server;
        }
        else
        {
            XtreamRadio.IsChecked = true;
            ServerBox.Text = existing.Server;
            UserBox.Text = existing.Username;
        }
    }

    private void TitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => CancelClicked(sender, e);

    private void KindChanged(object sender, RoutedEventArgs e)
    {
        // This handler can run while the XAML is still loading, before the later named panels
        // exist, so it does nothing until they are created.
        if (XtreamPanel is null || M3uPanel is null)
        {
            return;
        }

        var isXtream = XtreamRadio.IsChecked == true;
        XtreamPanel.Visibility = isXtream ? Visibility.Visible : Visibility.Collapsed;
        M3uPanel.Visibility = isXtream ? Visibility.Collapsed : Visibility.Visible;
        if (PasswordHint is not null)
        {
            // Only an edited Xtream entry has a stored password to keep, so the hint is hidden for
            // M3U and for new entries.
            PasswordHint.Visibility = isXtream && _existing is not null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void BrowseClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("Loc.M3uFilter"),
            Title = Loc.T("Loc.ChooseM3u"),
        };
        if (dialog.ShowDialog(this) == true)
        {
            M3uBox.Text = dialog.FileName;
        }
    }

    private async void TestClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Foreground = (Brush)FindResource("MutedBrush");
            StatusText.Text = Loc.T("Loc.Testing");
            using var http = HttpFactory.Create();
            // One token bounds the whole test, whether login or list download, at 30 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            if (XtreamRadio.IsChecked == true)
            {
                // Falls back to the stored password, so an existing entry can be tested without
                // retyping it.
                var password = ResolvePassword();
                if (string.IsNullOrWhiteSpace(password))
                {
                    StatusText.Foreground = (Brush)FindResource("DangerBrush");
                    StatusText.Text = Loc.T("Loc.EnterPasswordToTest");
                    return;
                }

                var client = new XtreamClient(http);
                var session = await client.LoginAsync(ServerBox.Text, UserBox.Text.Trim(), password, cts.Token);
                // A missing expiry shows the localized unspecified text; otherwise the date is
                // formatted as yyyy/MM/dd.
                var expiry = session.ExpiresAt is null
                    ? Loc.T("Loc.Unspecified")
                    : session.ExpiresAt.Value.ToString("yyyy/MM/dd");
                StatusText.Foreground = (Brush)FindResource("LiveBrush");
                StatusText.Text = Loc.T("Loc.TestOk", session.Status, expiry);
                _testedSession = session;
            }
            else
            {
                var result = await M3uParser.LoadAsync(M3uBox.Text, http, cts.Token);
                var count = result.Live.Count + result.Movies.Count + result.Series.Count;
                StatusText.Foreground = (Brush)FindResource("LiveBrush");
                StatusText.Text = Loc.T("Loc.M3uLoaded", count);
                // An M3U test has no session, and clearing it stops an older Xtream result from
                // reaching a later Xtream save.
                _testedSession = null;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the 30 second cancellation, shows the exception message in
            // the danger colour and drops the remembered session.
            StatusText.Foreground = (Brush)FindResource("DangerBrush");
            StatusText.Text = ex.Message;
            _testedSession = null;
        }
    }

    private void LoginChanged(object sender, RoutedEventArgs e) => _testedSession = null;

    /// <summary>
    /// A typed password wins; else an edited Xtream entry's stored password is unprotected; else
    /// the result is empty, which both callers treat as missing. Converting an M3U entry to Xtream
    /// therefore needs a typed password.
    /// </summary>
    private string ResolvePassword()
    {
        if (!string.IsNullOrEmpty(PasswordBox.Password))
        {
            return PasswordBox.Password;
        }

        return _existing is { Kind: PlaylistKind.Xtream }
            ? PlaylistStore.Unprotect(_existing.PasswordProtected)
            : "";
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = Loc.T("Loc.EnterPlaylistName");
            return;
        }

        // Every validation return comes before the first field write, so a rejected Save leaves
        // the edited entry untouched.
        var result = _existing ?? new SavedPlaylist();
        if (XtreamRadio.IsChecked == true)
        {
            var password = ResolvePassword();
            if (string.IsNullOrWhiteSpace(ServerBox.Text) ||
                string.IsNullOrWhiteSpace(UserBox.Text) ||
                string.IsNullOrWhiteSpace(password))
            {
                StatusText.Text = Loc.T("Loc.CompleteXtream");
                return;
            }

            var server = ServerBox.Text.Trim();
            var username = UserBox.Text.Trim();
            // True for a new entry, a switch from M3U, a changed server or user, or any typed
            // password; renaming an existing Xtream entry alone keeps its ExpiresAt and Status.
            var connectionChanged = _existing is null
                || _existing.Kind != PlaylistKind.Xtream
                || _existing.Server != server
                || _existing.Username != username
                || !string.IsNullOrEmpty(PasswordBox.Password);

            result.Name = name;
            result.Kind = PlaylistKind.Xtream;
            result.Server = server;
            result.Username = username;
            // The protected password is rewritten only for a new entry or a typed password; an
            // edit with an empty box keeps the old PasswordProtected value.
            if (_existing is null || !string.IsNullOrEmpty(PasswordBox.Password))
            {
                result.PasswordProtected = PlaylistStore.Protect(password);
            }

            if (connectionChanged)
            {
                // With no successful test of these fields, this clears ExpiresAt and Status
                // instead of keeping values from the old connection.
                result.ExpiresAt = _testedSession?.ExpiresAt;
                result.Status = _testedSession?.Status;
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(M3uBox.Text))
            {
                StatusText.Text = Loc.T("Loc.EnterM3u");
                return;
            }

            result.Name = name;
            result.Kind = PlaylistKind.M3u;
            result.Server = M3uBox.Text.Trim();
            // Switching to M3U blanks the credentials and the Xtream expiry and status.
            result.Username = "";
            result.PasswordProtected = "";
            result.ExpiresAt = null;
            result.Status = null;
        }

        Result = result;
        DialogResult = true;
        Close();
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
