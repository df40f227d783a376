using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

using NeoPP.Core.Updates;
using NeoPP.Dialogs;

namespace NeoPP.Services;

/// <summary>
/// Lädt Updates vom eigenen Server herunter, prüft sie und ersetzt das
/// laufende Programm.
///
/// Prüfkette: signiertes Manifest, darin die SHA-256-Summe der exe.
///
/// Ersatzverfahren der auf Windows gesperrten exe: Die neue Datei kommt
/// neben die exe mit der Endung .download, die laufende wird mit der Endung
/// .old-stempel umbenannt, dann rückt die neue nach. Rollback: die alte
/// Datei wird zurückbenannt.
/// </summary>
public static class UpdateService
{
    /// <summary>Download-Seite für die manuelle Installation.</summary>
    public const string DownloadPage = "https://updates.example/download/";

    /// <summary>
    /// One client for all requests. The long timeout is for the exe download, while CheckAsync sets
    /// its own 15-second limit.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private const string ExeName = "Neo++.exe";

    /// <summary>
    /// Ist gesetzt, startet <see cref="RestartIfPending"/> die neue Fassung.
    /// </summary>
    public static bool RestartPending { get; set; }

    /// <summary>
    /// Das Update wurde in dieser Sitzung bereits eingespielt und wird beim
    /// nächsten Start wirksam.
    /// </summary>
    public static bool Installed { get; private set; }

    /// <summary>
    /// Kennung der laufenden Fassung (AssemblyInformationalVersion), sonst "0.0.0".
    /// </summary>
    public static string InformationalVersion =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>"1.1.0 (0f53777e)" – so, wie sie geliefert wird.</summary>
    public static string DisplayVersion
    {
        get
        {
            var (version, commit) = UpdateCheck.SplitInformational(InformationalVersion);
            // A commit "0f53777e" gives "1.1.0 (0f53777)". With fewer than 7 characters only the
            // version is shown.
            return commit.Length >= 7 ? $"{version} ({commit[..7]})" : version;
        }
    }

    /// <summary>Pfad der laufenden Datei (maßgeblich ist ProcessPath, nicht argv[0]).</summary>
    private static string? ExePath => Environment.ProcessPath;

    /// <summary>
    /// Selbst-Update nur, wenn die laufende Datei Neo++.exe heißt.
    /// </summary>
    public static bool CanSelfUpdate
    {
        get
        {
            var path = ExePath;
            return path is not null
                && string.Equals(Path.GetFileName(path), ExeName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"NeoPP/{UpdateCheck.SplitInformational(InformationalVersion).Version}");
        return client;
    }

    #region Einstellungen

    private static string PrefsFile => Path.Combine(AppPaths.Root, "update.json");

    public sealed class Preferences
    {
        public bool CheckOnStartup { get; set; } = true;

        /// <summary>Kennung der übersprungenen Fassung ("1.1.0-0f53777").</summary>
        public string? Skipped { get; set; }
    }

    public static Preferences LoadPreferences()
    {
        try
        {
            if (File.Exists(PrefsFile))
            {
                // A JSON "null" yields the defaults, and a corrupt file falls back to them through
                // the catch.
                return System.Text.Json.JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PrefsFile))
                    ?? new Preferences();
            }
        }
        catch { }
        return new Preferences();
    }

    public static void SavePreferences(Preferences prefs)
    {
        try
        {
            File.WriteAllText(PrefsFile,
                System.Text.Json.JsonSerializer.Serialize(prefs,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Version "1.1.0" and commit "0f53777e" give "1.1.0-0f53777". Must match the format stored in
    /// Preferences.Skipped.
    /// </summary>
    public static string KeyOf(UpdateOffer offer) =>
        $"{offer.Version}-{(offer.Commit.Length >= 7 ? offer.Commit[..7] : offer.Commit)}";

    #endregion

    #region Prüfen und installieren

    /// <summary>Fragt den Update-Server; null wenn der eigene Stand der neueste ist.</summary>
    public static async Task<UpdateOffer?> CheckAsync(CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the check at 15 seconds even when the caller's token never cancels.
        linked.CancelAfter(TimeSpan.FromSeconds(15));
        // Eine Update-Adresse aus dem Branding hat Vorrang vor der Standardadresse.
        var verified = await ManifestSignature.FetchVerifiedAsync(
            Http, CompanyBranding.UpdateUrl ?? "https://updates.example/download/latest.json",
            linked.Token).ConfigureAwait(false);
        return UpdateCheck.Evaluate(verified, InformationalVersion);
    }

    /// <summary>Beim Programmstart im Hintergrund; Fehler bleiben still.</summary>
    public static async void CheckOnStartup(System.Windows.Window owner)
    {
        // async void: an escaping exception would reach the dispatcher, so everything is caught.
        try
        {
            Preferences prefs = LoadPreferences();
            if (!prefs.CheckOnStartup) { return; }
            await Task.Delay(TimeSpan.FromSeconds(4));
            UpdateOffer? offer = await CheckAsync();
            // Runs regardless of the update offer. The status message needs a visible MainWindow.
            if (await CompanyBranding.CheckForUpdateAsync() is not null
                && owner is MainWindow mw && mw.IsVisible)
            {
                mw.Flash(
                    $"Neues Design von {CompanyBranding.Theme?.CompanyName} geladen – " +
                    "es wird beim nächsten Start übernommen.", 8);
            }
            // No dialog after an install in this session, for a skipped version, or if the window
            // has closed meanwhile.
            if (offer is null || Installed || KeyOf(offer) == prefs.Skipped
                || !owner.IsVisible)
            {
                return;
            }
            UpdateDialog.Show(owner, offer);
        }
        catch { /* ohne Netz keine Fehlermeldung */ }
    }

    /// <summary>Über die Schaltfläche: ausführliche Rückmeldung, auch ohne Netz.</summary>
    public static async Task CheckInteractiveAsync(System.Windows.Window owner)
    {
        UpdateOffer? offer;
        try
        {
            offer = await CheckAsync();
        }
        catch (Exception error)
        {
            MessageDialog.Show(owner, "Nach Updates suchen",
                $"Der Update-Server ist nicht erreichbar:\n{error.Message}",
                System.Windows.MessageBoxButton.OK, DialogIcon.Warning);
            return;
        }
        // Installed is checked here so an already installed update is reported rather than offered
        // again.
        if (offer is null || Installed)
        {
            MessageDialog.Show(owner, "Nach Updates suchen",
                Installed
                    ? "Das Update ist bereits installiert und startet beim nächsten Öffnen."
                    : $"NeoPP ist aktuell (Version {DisplayVersion}).",
                System.Windows.MessageBoxButton.OK, DialogIcon.Info);
            return;
        }
        UpdateDialog.Show(owner, offer);
    }

    /// <summary>
    /// Lädt die Fassung, prüft sie und legt sie am Platz der laufenden Datei
    /// ab. Das Programm selbst bleibt bis zum Neustart unberührt.
    /// </summary>
    public static async Task InstallAsync(UpdateOffer offer, IProgress<double> progress, CancellationToken ct)
    {
        var exe = ExePath ?? throw new InvalidOperationException("Programmpfad unbekannt.");
        var dir = Path.GetDirectoryName(exe)!;
        var download = exe + ".download";
        // The timestamp to the second makes each old name unique, so a leftover .old file cannot
        // block the rename.
        var old = $"{exe}.old-{DateTime.Now:yyyyMMddHHmmss}";

        // Erst prüfen, ob überhaupt geschrieben werden darf – sonst liefe der
        // Download für nichts.
        try
        {
            // Creates the .download file and deletes it on close, to test write access before
            // anything is downloaded.
            using var probe = File.Create(download, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            throw new UnauthorizedAccessException(
                $"Keine Schreibrechte im Programmordner:\n{dir}", error);
        }

        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(
                offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the offer's size is used; if both are 0, no progress is
                // reported.
                var total = response.Content.Headers.ContentLength ?? offer.Size;
                await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileShare.None keeps the file locked until this block ends, which is why the MZ
                // check reopens it only afterwards.
                await using var target = new FileStream(
                    download, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                    {
                        // Capped at 1 in case more bytes arrive than announced, e.g. 512 KiB of 2
                        // MiB gives 0.25.
                        progress?.Report(Math.Min(1d, (double)done / total));
                    }
                }
                await target.FlushAsync(ct).ConfigureAwait(false);
                // Hex is lowercased and compared ordinally, so offer.Sha256 must be lowercase hex
                // to match.
                if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != offer.Sha256)
                {
                    throw new InvalidDataException(
                        "Die heruntergeladene Datei ist beschädigt (SHA-256 stimmt nicht). "
                        + "Bitte später erneut versuchen.");
                }
            }

            // Nur echte Windows-exen einwechseln – sonst stünde nach dem
            // Neustart ein defektes Programm da.
            using (var check = File.OpenRead(download))
            {
                // An empty file fails too, because ReadByte returns -1.
                if (check.ReadByte() != 'M' || check.ReadByte() != 'Z')
                {
                    throw new InvalidDataException("Die heruntergeladene Datei ist keine Windows-exe.");
                }
            }

            // Last point where cancellation applies; once the renames start they run to the end.
            ct.ThrowIfCancellationRequested();
            // If this rename fails the exe is untouched and the outer catch only removes the
            // download.
            File.Move(exe, old); // die laufende Datei umbenennen – Windows erlaubt das
            try
            {
                File.Move(download, exe);
            }
            catch
            {
                // Rollback: die alte Fassung zurückbenennen.
                File.Move(old, exe);
                // After the rollback the outer catch still deletes the download.
                throw;
            }
            // Set only after both renames succeeded.
            Installed = true;
        }
        catch
        {
            // Every failure, including a wrong hash or a missing MZ header, removes the partial
            // .download file.
            DeleteQuietly(download);
            throw;
        }
    }

    /// <summary>Startet die neue Fassung, falls ein Neustart vorgemerkt ist.</summary>
    public static void RestartIfPending()
    {
        if (!RestartPending || ExePath is null) { return; }
        try
        {
            // Starts whatever file now sits at ExePath, which after an install is the new exe.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(ExePath)!,
            })?.Dispose();
        }
        catch { }
    }

    /// <summary>Räumt alte Fassungen und abgebrochene Downloads weg.</summary>
    public static void CleanupLeftovers()
    {
        var exe = ExePath;
        // Same condition as self-update: only a file named Neo++.exe cleans up.
        if (exe is null || !CanSelfUpdate) { return; }
        _ = Task.Run(() =>
        {
            try
            {
                var dir = Path.GetDirectoryName(exe)!;
                var name = Path.GetFileName(exe);
                // Matches only the timestamped old copies, not the running exe. Locked ones stay
                // and are tried again next start.
                foreach (var path in Directory.EnumerateFiles(dir, name + ".old-*"))
                {
                    DeleteQuietly(path);
                }
                if (File.Exists(exe + ".download")
                    && File.GetLastWriteTimeUtc(exe + ".download") < DateTime.UtcNow.AddHours(-1))
                {
                    DeleteQuietly(exe + ".download");
                }
            }
            catch { }
        });
    }

    /// <summary>Öffnet die Update-Seite im Standardbrowser.</summary>
    public static void OpenDownloadPage()
    {
        try
        {
            System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(DownloadPage) { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (!File.Exists(path)) { return; }
            // Attributes are reset first because File.Delete fails on read-only files.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
        catch { }
    }

    #endregion
}
