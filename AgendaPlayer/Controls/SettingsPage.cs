/*
 * Every change the user makes writes into the shared AppState at once and persists it with
 * PlaylistStore.Save. Nothing waits for a final save. Bind sets the state and fills the controls
 * while _binding is raised, so the selections the code makes itself do not count as user edits.
 * Sleep sets the state to null, and every handler returns early while it is null. The page takes
 * no part in playback. Closing only raises CloseRequested, and the main window reacts to it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AgendaPlayer.Models;
using AgendaPlayer.Services;

namespace AgendaPlayer.Controls;

/// <summary>
/// The settings page that covers the main window's body: playlists (choose, add, edit, delete),
/// the current Xtream account, language, theme and the manual update check. The main window
/// binds it on opening, and on close reloads whichever playlist the page left as the last one.
/// </summary>
public sealed class SettingsPage : UserControl
{
    private readonly ListBox _playlists = new() { DisplayMemberPath = nameof(SavedPlaylist.Name), Height = 220 };
    private readonly TextBlock _account = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Items are (code, name) tuples: Item2 is shown and Item1 is the selected value, matched
    /// against Loc.Current.
    /// </summary>
    private readonly ComboBox _language = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _theme = new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _updateStatus = new() { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private AppState? _state;
    /// <summary>
    /// Raised while the code sets selections itself, so Choose, ChangeLanguage and ChangeTheme
    /// ignore those changes.
    /// </summary>
    private bool _binding;

    public event EventHandler? CloseRequested;

    public SettingsPage()
    {
        SetResourceReference(BackgroundProperty, "BgBrush");
        _theme.Items.Add(ThemeService.Dark);
        _theme.Items.Add(ThemeService.Light);
        _language.ItemsSource = Loc.Languages.Select(l => Tuple.Create(l.code, l.name)).ToList();
        _playlists.SelectionChanged += (_, _) => Choose();
        _language.SelectionChanged += (_, _) => ChangeLanguage();
        _theme.SelectionChanged += (_, _) => ChangeTheme();

        var playlistButtons = Row(
            Action("Loc.AddPlaylist", () => EditPlaylist(null)),
            Action("Loc.Edit", () => { if (_playlists.SelectedItem is SavedPlaylist p) EditPlaylist(p); }),
            Action("Loc.Delete", DeletePlaylist));
        // The async lambda runs as a fire-and-forget click handler. Progress reports are written
        // into _updateStatus, and Progress<T> posts them back to the UI thread that created it.
        var update = Action("Loc.UpdateApp", async () =>
            await UpdateCoordinator.CheckManualAsync(Window.GetWindow(this), new Progress<string>(t => _updateStatus.Text = t)));

        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 640 };
        panel.Children.Add(Heading("Loc.Playlists"));
        panel.Children.Add(_playlists);
        panel.Children.Add(playlistButtons);
        panel.Children.Add(_account);
        panel.Children.Add(Heading("Loc.Language"));
        panel.Children.Add(_language);
        panel.Children.Add(Heading("Loc.Theme"));
        panel.Children.Add(_theme);
        panel.Children.Add(Heading("Loc.UpdateApp"));
        panel.Children.Add(Row(update, _updateStatus));
        panel.Children.Add(Row(Action("Loc.Close", () => CloseRequested?.Invoke(this, EventArgs.Empty))));
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Shows the saved state; the current playlist is preselected.</summary>
    public void Bind(AppState state, SavedPlaylist? playlist, XtreamSession? session)
    {
        _state = state;
        Refresh(playlist);
        // Refresh clears _binding when it finishes, so the flag is raised again before the other
        // controls are set.
        _binding = true;
        // Empty with no session; otherwise the status, followed by the expiry date as
        // year-month-day when the session has one.
        _account.Text = session == null ? "" : session.ExpiresAt is { } exp
            ? $"{session.Status} · {exp:yyyy-MM-dd}"
            : session.Status;
        _language.SelectedValue = Loc.Current;
        _theme.SelectedItem = ThemeService.Normalize(state.ThemeId);
        _updateStatus.Text = "";
        _binding = false;
    }

    /// <summary>Lets go of the state and lists while the page is closed.</summary>
    public void Sleep()
    {
        _state = null;
        // With _state null, this leaves the playlist list empty and selects nothing.
        Refresh(null);
    }

    private void Choose()
    {
        // Selecting a playlist makes it the last one and saves. That id is what the main window
        // reloads once the page closes.
        if (_binding || _state == null || _playlists.SelectedItem is not SavedPlaylist p) return;
        _state.LastPlaylistId = p.Id;
        PlaylistStore.Save(_state);
    }

    private void EditPlaylist(SavedPlaylist? existing)
    {
        if (_state == null) return;
        var dialog = new AddPlaylistWindow(existing) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog, or a dialog with no result, changes nothing.
        if (dialog.ShowDialog() != true || dialog.Result is not { } saved) return;
        // Only a new playlist is added to the state and becomes the last one. An edited playlist
        // is not added again; the state is saved and the returned playlist is selected.
        if (existing == null)
        {
            _state.Playlists.Add(saved);
            _state.LastPlaylistId = saved.Id;
        }
        PlaylistStore.Save(_state);
        Refresh(saved);
    }

    private void DeletePlaylist()
    {
        if (_state == null || _playlists.SelectedItem is not SavedPlaylist p) return;
        if (!AppDialog.Confirm(Loc.T("Loc.DeletePlaylistQ", p.Name), Loc.T("Loc.ConfirmRemove"), Loc.T("Loc.Delete"),
                Loc.T("Loc.Cancel"), owner: Window.GetWindow(this), dangerConfirm: true)) return;
        _state.Playlists.Remove(p);
        // The playlist's downloaded files are deleted along with its entry, after the user
        // confirms.
        DownloadManager.DeletePlaylistFiles(p.Id);
        // If the deleted playlist was the last one, the first remaining playlist takes its place,
        // or null when none are left. With three playlists where the current first is deleted, the
        // former second becomes the last one.
        if (_state.LastPlaylistId == p.Id)
            _state.LastPlaylistId = _state.Playlists.FirstOrDefault()?.Id;
        PlaylistStore.Save(_state);
        Refresh(_state.Playlists.FirstOrDefault(x => x.Id == _state.LastPlaylistId));
    }

    private void Refresh(SavedPlaylist? select)
    {
        _binding = true;
        // Clearing ItemsSource first makes the list rebuild even when the same collection instance
        // comes back after an Add or Remove. The selection is set under _binding so that Choose
        // does not save it.
        _playlists.ItemsSource = null;
        _playlists.ItemsSource = _state?.Playlists;
        _playlists.SelectedItem = select;
        _binding = false;
    }

    private void ChangeLanguage()
    {
        if (_binding || _state == null || _language.SelectedValue is not string code) return;
        _state.LanguageId = code;
        PlaylistStore.Save(_state);
        // The choice is saved before Loc.Apply runs, so the new language is stored even if
        // applying it fails.
        Loc.Apply(code);
    }

    private void ChangeTheme()
    {
        if (_binding || _state == null || _theme.SelectedItem is not string theme) return;
        _state.ThemeId = theme;
        PlaylistStore.Save(_state);
        ThemeService.Apply(theme);
    }

    private static TextBlock Heading(string key)
    {
        var t = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6) };
        // A resource reference rather than a fixed string, so the heading follows any later change
        // to that resource, such as a language switch.
        t.SetResourceReference(TextBlock.TextProperty, key);
        return t;
    }

    private static Button Action(string key, Action run)
    {
        var b = new Button { Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 8, 8, 0) };
        // The button text is a resource reference in the same way, so it also follows the current
        // language.
        b.SetResourceReference(ContentProperty, key);
        b.Click += (_, _) => run();
        return b;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var c in children) row.Children.Add(c);
        return row;
    }
}
