using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AgendaPlayer.Services;

namespace AgendaPlayer;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string? yesText = null, string? noText = null)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text       = title;
        MessageText.Text     = message;
        YesButton.Content    = yesText ?? Loc.T("Loc.Yes");
        NoButton.Content     = noText  ?? Loc.T("Loc.No");
        ApplyMessageColor();

        // Focus is set after Loaded because the buttons cannot take keyboard focus before the
        // window is shown; Enter or Space then confirms by default.
        Loaded += (_, _) =>
        {
            Activate();
            YesButton.Focus();
        };
    }

    // Texto branco sobre fundo escuro; em presets claros como "Branco" usa o TextBrush do tema
    private void ApplyMessageColor()
    {
        var bg = TryFindResource("BgBrush") as SolidColorBrush;
        // A background counts as light when R+G+B exceeds 500 of a possible 765, e.g.
        // (200,200,200)=600 is light and (150,150,150)=450 is dark; with no BgBrush resource the
        // text stays white.
        bool lightBg = bg != null && (bg.Color.R + bg.Color.G + bg.Color.B > 500);
        var brush = lightBg ? (TryFindResource("TextBrush") as Brush ?? Brushes.Black) : Brushes.White;
        TitleText.Foreground   = brush;
        MessageText.Foreground = brush;
    }

    private void TitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void YesClicked(object sender, RoutedEventArgs e) => DialogResult = true;
    private void NoClicked (object sender, RoutedEventArgs e) => DialogResult = false;
}

// Chamador estático que substitui MessageBox nativo (evita o aspecto branco do Windows)
public static class AppDialog
{
    /// <param name="informational">Marks a prompt that informs (an update offer) rather than warns;
    /// it is shown by the same dialog.</param>
    /// <param name="dangerConfirm">Paints the confirm button with the theme's DangerBrush, for
    /// prompts that delete or cancel.</param>
    public static bool Confirm(string message, string? title = null, string? yesText = null, string? noText = null, Window? owner = null, bool attachOwner = true,
        bool informational = false, bool dangerConfirm = false)
    {
        // The defaults are resolved here as well as in the constructor, so passing null for either
        // button text always yields the localised Yes or No.
        var dlg = new ConfirmDialog(title ?? Loc.T("Loc.Confirm"), message, yesText ?? Loc.T("Loc.Yes"), noText ?? Loc.T("Loc.No"));
        if (dangerConfirm && dlg.TryFindResource("DangerBrush") is Brush danger)
            dlg.YesButton.Background = danger;
        if (attachOwner)
        {
            dlg.Owner = owner ?? Application.Current?.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // Alert de player: tamanho fixo (380x~200) e SEM owner, centralizado
            // na tela — owner fazia cair no canto superior esquerdo com altura diferente
            dlg.Owner = null;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return ShowModal(dlg) == true;
    }

    public static void Info(string message, string? title = null, Window? owner = null)
    {
        var dlg = new ConfirmDialog(title ?? Loc.T("Loc.Alert"), message, Loc.T("Loc.Ok"), Loc.T("Loc.Close"));
        dlg.Owner = owner ?? Application.Current?.MainWindow;
        dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Info hides the No button and clears the Yes margin so a single right-aligned button
        // remains; the title bar ✕ still calls NoClicked and returns false, which Info ignores.
        dlg.NoButton.Visibility = Visibility.Collapsed;
        dlg.YesButton.Margin = new Thickness(0);
        ShowModal(dlg);
    }

    // Diálogos modais (YesNo) do MainWindow não devem ter os overlays flutuantes visíveis
    // quando o "Mostrar título do canal" está ligado — esconde durante o ShowDialog
    private static bool? ShowModal(ConfirmDialog dialog)
    {
        var main = Application.Current?.MainWindow as MainWindow;
        main?.SuspendFloatingOverlays();
        try
        {
            // Topmost até mesmo sobre o player fullscreen
            dialog.Topmost = true;
            dialog.ShowActivated = true;
            // ShowDialog blocks until the dialog closes, so the finally block restores the
            // overlays however the dialog ends, including on an exception.
            return dialog.ShowDialog();
        }
        finally
        {
            main?.ResumeFloatingOverlays();
        }
    }
}

public partial class EpisodeWindow : Window
{
    public IReadOnlyList<AgendaPlayer.Models.EpisodeItem> Episodes { get; }
    public AgendaPlayer.Models.EpisodeItem? Selected { get; private set; }
    public int SelectedIndex { get; private set; } = -1;

    public EpisodeWindow(string seriesName, IEnumerable<AgendaPlayer.Models.EpisodeItem> episodes)
    {
        InitializeComponent();
        // The list is copied so that SelectedIndex stays valid for Episodes even if the caller's
        // sequence changes later.
        Episodes = episodes.ToList();
        TitleText.Text = seriesName;
        EpisodeList.ItemsSource = Episodes;
        if (EpisodeList.Items.Count > 0) EpisodeList.SelectedIndex = 0;
    }

    private void PlayClicked(object sender, RoutedEventArgs e)
    {
        // A double-click on empty space or with nothing selected leaves the window open, and
        // Selected keeps its last value.
        if (EpisodeList.SelectedItem is not AgendaPlayer.Models.EpisodeItem ep) return;
        Selected      = ep;
        SelectedIndex = EpisodeList.SelectedIndex;
        DialogResult  = true;
        Close();
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
