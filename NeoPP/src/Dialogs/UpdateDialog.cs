/*
 * Offers an update in a modal window with three choices: install in place or open the download
 * page, skip this offer, or defer. The install path runs asynchronously and shares the cts local
 * with the Closing handler. While a download runs, any attempt to close the window cancels the
 * download instead.
 */
using System.Windows;
using System.Windows.Controls;
using NeoPP.Core.Updates;
using NeoPP.Services;

namespace NeoPP.Dialogs;

/// <summary>
/// Bietet eine neue Fassung an: installieren (nur wenn sich die exe selbst ersetzen kann, sonst die
/// Download-Seite), überspringen oder später; dazu die Prüfung beim Start.
/// </summary>
public static class UpdateDialog
{
    public static void Show(Window owner, UpdateOffer offer)
    {
        var window = new DialogWindow(owner, "Update verfügbar");
        // Preferences are loaded once and shared by the startup check box and the skip button, and
        // each of them saves them immediately.
        var prefs = UpdateService.LoadPreferences();
        var headline = DialogWindow.TextLine("Neo++ " + offer.Label, "Accent");
        headline.FontSize = 18;
        // A missing size or build time leaves a null entry, which OfType<string> drops before
        // joining. 1048576 is one MiB, so 15,728,640 bytes show as 15.0 MB, with the decimal
        // separator of the current culture.
        var details = new[]
        {
            "installiert: " + UpdateService.DisplayVersion,
            offer.Size > 0 ? $"{offer.Size / 1048576.0:N1} MB" : null,
            offer.BuiltAt is { } built ? $"erstellt {built.LocalDateTime:g}" : null,
        };
        // A Maximum of 1 lets the progress values, fractions from 0 to 1, go straight into Value.
        var bar = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        bar.SetResourceReference(Control.ForegroundProperty, "Accent");
        bar.SetResourceReference(Control.BackgroundProperty, "Bg0");
        var status = DialogWindow.TextLine("", "TextMute");
        var startup = DialogWindow.Themed(new CheckBox
        {
            Content = "Beim Start nach Updates suchen",
            IsChecked = prefs.CheckOnStartup,
            Margin = new Thickness(0, 12, 0, 0),
        });
        startup.Click += (_, _) =>
        {
            prefs.CheckOnStartup = startup.IsChecked == true;
            UpdateService.SavePreferences(prefs);
        };

        // Während der Installation bricht Schließen (Später/Abbrechen, Esc, X) nur den Download ab.
        CancellationTokenSource? cts = null;
        window.Closing += (_, e) =>
        {
            if (cts is null) return;
            cts.Cancel();
            e.Cancel = true;
        };
        // Declared before Install so that its body can refer to buttons that are assigned further
        // down.
        Button install = null!, skip = null!, later = null!;
        async void Install()
        {
            // Setting cts marks the download as running for the Closing handler; run is disposed
            // when the method returns.
            using var run = cts = new CancellationTokenSource();
            install.IsEnabled = skip.IsEnabled = false;
            later.Content = "Abbrechen";
            bar.Visibility = Visibility.Visible;
            status.Text = "Wird heruntergeladen …";
            try
            {
                await UpdateService.InstallAsync(offer, new Progress<double>(p => bar.Value = p), run.Token);
                // Beim Beenden startet RestartIfPending die neue Datei.
                UpdateService.RestartPending = true;
                // Cleared before Close so that the Closing handler lets the window close.
                cts = null;
                window.Close();
                Application.Current.MainWindow?.Close();
                return;
            }
            catch (OperationCanceledException) when (run.IsCancellationRequested)
            {
                // Only a cancellation of this run counts as the user's cancel; any other exception
                // is shown in a message.
                status.Text = "Abgebrochen.";
            }
            catch (Exception ex)
            {
                status.Text = "";
                MessageDialog.Show(window, "Update", ex.Message, icon: DialogIcon.Error);
            }
            // After a cancel or an error, the buttons, label and bar return to their idle state so
            // that the user can try again.
            cts = null;
            install.IsEnabled = skip.IsEnabled = true;
            later.Content = "Später";
            bar.Visibility = Visibility.Collapsed;
            bar.Value = 0;
        }
        install = UpdateService.CanSelfUpdate
            ? window.AddButton("Installieren", Install, isDefault: true)
            : window.AddButton("Download-Seite", () =>
            {
                UpdateService.OpenDownloadPage();
                window.Close();
            }, isDefault: true);
        skip = window.AddButton("Überspringen", () =>
        {
            prefs.Skipped = UpdateService.KeyOf(offer);
            UpdateService.SavePreferences(prefs);
            window.Close();
        });
        later = window.AddButton("Später");
        window.SetBody(DialogWindow.Stack(headline,
            DialogWindow.TextLine(string.Join("  ·  ", details.OfType<string>()), "TextMute"),
            bar, status, startup));
        window.ShowDialog();
    }
}
