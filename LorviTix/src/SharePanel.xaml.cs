/*
 * Runs the share flow for the open session: Share_Click first awaits ExportProvider for a package,
 * then hands it with the optional password to ShareService.ShareAsync. It shows the resulting
 * link, its expiry and the export losses. Both steps report progress into the status text, and the
 * second step also drives the progress bar. Both steps share one cancellation source, kept in
 * _pending so that CancelPending can stop either of them. Cancellation and any other exception end
 * the run as a status message, and the share button is enabled again in every case.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorviTix;

/// <summary>
/// Share popup: exports the open session through ExportProvider, encrypts and uploads it with
/// ShareService (optionally behind a password) and shows the link to copy.
/// </summary>
public partial class SharePanel : UserControl
{
    /// <summary>
    /// Source of the share that is running now, or null when no share is running.
    /// </summary>
    CancellationTokenSource? _pending;

    public SharePanel()
    {
        InitializeComponent();
    }

    /// <summary>Builds the web package of the open session; set by MainWindow.</summary>
    public Func<IProgress<string>, CancellationToken, Task<WebShareExportResult>>? ExportProvider { get; set; }

    public event EventHandler? CloseRequested;

    /// <summary>Cancels a running export or upload.</summary>
    public void CancelPending() => _pending?.Cancel();

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        // With no provider set, the click does nothing and the button stays enabled.
        if (ExportProvider is null) return;
        using var cts = new CancellationTokenSource();
        _pending = cts;
        btnShare.IsEnabled = false;
        linkRow.Visibility = Visibility.Collapsed;
        lossesText.Text = "";
        progressBar.Value = 0;
        // An empty password box passes null, so no password goes to ShareService.
        var password = string.IsNullOrEmpty(passwordBox.Password) ? null : passwordBox.Password;
        try
        {
            var export = await ExportProvider(new Progress<string>(text => statusText.Text = text), cts.Token);
            var link = await ShareService.ShareAsync(export.Package, password, new Progress<ShareProgress>(progress =>
            {
                statusText.Text = progress.Text;
                progressBar.Value = progress.Fraction;
            }), cts.Token);
            linkBox.Text = link.Url;
            linkRow.Visibility = Visibility.Visible;
            statusText.Text = $"Gültig bis {link.ExpiresAt.LocalDateTime:g}" + (link.PasswordProtected ? " – mit Passwort" : "");
            lossesText.Text = string.Join(Environment.NewLine, export.Losses);
        }
        catch (OperationCanceledException) { statusText.Text = "Abgebrochen."; }
        catch (Exception exception) { statusText.Text = exception.Message; }
        finally
        {
            // The field is cleared only if it still holds this run's source, so a source set by
            // another run is kept.
            if (_pending == cts) _pending = null;
            btnShare.IsEnabled = true;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied while no link has been shown.
        if (linkBox.Text.Length > 0) Clipboard.SetText(linkBox.Text);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
