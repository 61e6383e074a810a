using System;
using System.Windows;
using AgendaPlayer.Services;

namespace AgendaPlayer;

/// <summary>Modal download of an update package with pause, resume and cancel.</summary>
public partial class UpdateProgressWindow : Window
{
    private readonly UpdateManifest _manifest;
    private readonly UpdateTransferControl _control = new();
    private string? _packagePath;

    private UpdateProgressWindow(UpdateManifest manifest)
    {
        InitializeComponent();
        _manifest = manifest;
        Loaded += async (_, _) => await RunAsync();
        // Closing the window any other way stops the download as Cancel does.
        Closed += (_, _) => _control.Cancel();
    }

    /// <summary>Downloads and verifies the package; returns its path, or null when stopped or failed.</summary>
    internal static string? Download(UpdateManifest manifest, Window? owner)
    {
        var window = new UpdateProgressWindow(manifest)
        {
            Owner = owner ?? Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        window.ShowDialog();
        return window._packagePath;
    }

    private async System.Threading.Tasks.Task RunAsync()
    {
        var progress = new Progress<UpdateTransfer>(t =>
        {
            Bar.Value = t.Percent;
            if (!_control.IsPaused) StatusText.Text = t.Text;
        });
        try
        {
            _packagePath = await UpdateClient.DownloadPackageAsync(_manifest, progress, _control);
            Close();
        }
        catch (OperationCanceledException)
        {
            Close();
        }
        catch (Exception ex)
        {
            // The error stays in the window; only Cancel is left to close it.
            StatusText.Text = ex.Message;
            PauseButton.IsEnabled = ResumeButton.IsEnabled = false;
        }
    }

    private void PauseClicked(object sender, RoutedEventArgs e)
    {
        _control.Pause();
        PauseButton.IsEnabled = false;
        ResumeButton.IsEnabled = true;
        StatusText.Text = Loc.T("Loc.Paused");
    }

    private void ResumeClicked(object sender, RoutedEventArgs e)
    {
        _control.Resume();
        ResumeButton.IsEnabled = false;
        PauseButton.IsEnabled = true;
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        if (_control.Token.IsCancellationRequested || !PauseButton.IsEnabled && !ResumeButton.IsEnabled)
        {
            Close();
            return;
        }

        _control.Cancel();
    }
}
