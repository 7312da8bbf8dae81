using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace LorviTix;

// Background update check with its banner, and the "default viewer for .ifc" banner.
public partial class MainWindow
{
    // Runs on every normal start; a failure is only written to the update diagnostic.
    async void CheckForUpdateAsync()
    {
        ViewerUpdateSecurity.CleanupOldDownloads();
        var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
        var offer = await ViewerUpdateCheck.FindOfferAsync(ViewerUpdateSecurity.FetchManifestAsync, current, reason =>
        {
            // A refused newer update is shown with its reason and without a way to install it.
            updateText.Text = "Ein neueres Update wurde abgelehnt: " + reason;
            btnUpdateNow.Visibility = Visibility.Collapsed;
            updateBanner.Visibility = Visibility.Visible;
        });
        if (offer is null) return;
        _updateOffer = offer;
        updateText.Text = $"BRIVATO Viewer {offer.Version} ist verfügbar.";
        updateBanner.Visibility = Visibility.Visible;
    }

    private void BtnUpdateLater_Click(object sender, RoutedEventArgs e) => updateBanner.Visibility = Visibility.Collapsed;

    // Downloads the offered installer, checks hash and signature, and starts it while the file is
    // locked against changes; the viewer then closes so the installer can replace it.
    private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        var offer = _updateOffer;
        if (offer is null) return;
        btnUpdateNow.IsEnabled = false;
        updateText.Text = "Update wird heruntergeladen und geprüft …";
        try
        {
            var installer = await ViewerUpdateSecurity.DownloadAndVerifyAsync(offer);
            using (ViewerUpdateSecurity.LockAndReverifyForLaunch(installer, offer))
                Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ViewerUpdateSecurity.WriteDiagnostic("update niet gestart: " + ex.Message);
            updateText.Text = "Update fehlgeschlagen: " + ex.Message;
            btnUpdateNow.IsEnabled = true;
        }
    }

    const string IfcClassesKey = @"Software\Classes\.ifc";

    static bool IsDefaultForIfc()
    {
        using var key = Registry.CurrentUser.OpenSubKey(IfcClassesKey);
        return string.Equals(key?.GetValue(null) as string, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    // Registers the viewer's ProgId for .ifc for the current user only.
    private void BtnSetDefault_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LorviTix.exe");
            using (var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                progId.SetValue(null, "BRIVATO-Modell");
                using var command = progId.CreateSubKey(@"shell\open\command");
                command.SetValue(null, $"\"{exe}\" \"%1\"");
            }
            using (var extension = Registry.CurrentUser.CreateSubKey(IfcClassesKey))
                extension.SetValue(null, ProgId);
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            SetSessionStatus("Standard-App für .ifc konnte nicht gesetzt werden: " + ex.Message, true);
        }
        BtnDefaultLater_Click(sender, e);
    }

    private void BtnDefaultLater_Click(object sender, RoutedEventArgs e)
    {
        _settings.AskedDefault = true;
        SaveSettings();
        defaultBanner.Visibility = Visibility.Collapsed;
    }

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}

/// <summary>
/// Turns the update manifest into an offer, or into nothing when no safe update is due; a newer
/// update that is refused passes its reason to refused.
/// </summary>
internal static class ViewerUpdateCheck
{
    internal static async Task<ViewerUpdateOffer?> FindOfferAsync(
        Func<CancellationToken, Task<string>> fetchManifest,
        Version currentVersion,
        Action<string>? refused = null,
        CancellationToken cancellationToken = default)
    {
        ViewerUpdateManifestResult result;
        try
        {
            result = ViewerUpdateSecurity.ParseManifest(await fetchManifest(cancellationToken), currentVersion);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or IOException or InvalidOperationException)
        {
            ViewerUpdateSecurity.WriteDiagnostic("update-informatie niet opgehaald: " + ex.Message);
            return null;
        }
        ViewerUpdateSecurity.WriteDiagnostic(result.Diagnostic);
        if (result.NotifyUser)
            refused?.Invoke(result.Diagnostic);
        return result.State == ViewerUpdateManifestState.Available ? result.Offer : null;
    }
}
