namespace NeoPP.Editor;

using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using NeoPP.Core.Lsp;
using NeoPP.Core.Text;
using NeoPP.Services;

/// <summary>
/// None covers LSP being switched off, no server command, and no server entry for the language yet.
/// </summary>
public enum LspState { None, NotInstalled, Starting, Ready, Failed }

/// <summary>Verwaltet je einen Language-Server-Prozess pro Sprache und
/// verdrahtet ein LspClient mit dem Editor: Sync, Diagnosen, Completion.</summary>
public sealed class LspManager
{
    /// <summary>Sucht das Server-Kommando: absoluter Pfad, {Root}\lsp, Exe-Ordner, PATH und
    /// zuletzt rekursiv unter {Root}\lsp. Nicht gefunden → null, und der Editor zeigt den
    /// Installationshinweis.</summary>
    public static string? Resolve(string command)
    {
        // A rooted path is used only if it exists. It is never searched for in the folders below.
        if (Path.IsPathRooted(command))
            return File.Exists(command) ? command : null;

        // The bare name comes last: npm puts an extension-less shell script, which Windows cannot
        // start, beside each .cmd. A command that already has an extension still matches as written.
        var exts = new[] { ".exe", ".cmd", ".bat", "" };
        var dirs = new List<string>
        {
            Path.Combine(AppPaths.Root, "lsp"),    // mitgelieferte Server
            AppPaths.ExeDirectory,                  // portabler Betrieb: neben NeoPP im exe-Ordner
        };
        // The first match wins: bundled lsp folder, then exe folder, then PATH entries in their
        // order.
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        foreach (var dir in dirs)
            foreach (var ext in exts)
            {
                try
                {
                    // PATH entries may be quoted. The quotes are stripped before combining.
                    var path = Path.Combine(dir.Trim('"'), command + ext);
                    if (File.Exists(path)) return path;
                }
                catch (ArgumentException) { }   // ungueltige Zeichen im PATH-Eintrag
            }

        // ein paar Ebenen tiefer suchen (z.B. lsp\<name>\bin\<kommando>.cmd)
        var lspRoot = Path.Combine(AppPaths.Root, "lsp");
        // The recursive search skips the bare name and finds only files with one of the three
        // extensions.
        if (Directory.Exists(lspRoot))
            foreach (var ext in exts.SkipLast(1))
            {
                var hit = Directory.EnumerateFiles(lspRoot, command + ext, SearchOption.AllDirectories).FirstOrDefault();
                if (hit is not null) return hit;
            }
        return null;
    }

    /// <summary>Kommando pro Sprache aus der Einstellung, sonst aus der Sprachdefinition.
    /// Die Einstellung ist die vollständige Kommandozeile – wie der Nutzer sie einträgt.</summary>
    public (string Command, string Args) CommandFor(LanguageInfo lang)
    {
        // A blank setting falls back to the language definition.
        if (_settings.LanguageServers.TryGetValue(lang.Name, out var line) && !string.IsNullOrWhiteSpace(line))
            return SplitCommand(line.Trim());
        return (lang.ServerCommand, lang.ServerArgs);
    }

    /// <summary>Kommandozeile in Programm und Argumente aufteilen. Ein Programmpfad in
    /// Anführungszeichen darf Leerzeichen enthalten.</summary>
    public static (string Command, string Args) SplitCommand(string line)
    {
        // For example, "\"C:\\a b\\srv.exe\" --stdio" gives ("C:\\a b\\srv.exe", "--stdio"). If
        // the closing quote is missing, the line is split at the first space and the quote is
        // kept.
        if (line.StartsWith('"'))
        {
            var end = line.IndexOf('"', 1);
            if (end > 0)
                return (line.Substring(1, end - 1), line[(end + 1)..].Trim());
        }
        var sp = line.IndexOf(' ');
        return sp < 0 ? (line, "") : (line[..sp], line[(sp + 1)..].Trim());
    }

    public event Action<EditorDocument>? DiagnosticsChanged;
    public event Action? StateChanged;
    public event Action<string>? Log;

    private readonly AppSettings _settings;
    /// <summary>
    /// Keys are language names and are compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Server> _servers = new(StringComparer.Ordinal);
    private readonly Dictionary<EditorDocument, DispatcherTimer> _changeTimers = new();

    /// <summary>Datei → offenes Dokument, von außen gesetzt. Wird für Diagnosen zu Dateien
    /// genutzt, die beim Server nicht angemeldet sind.</summary>
    public Func<string, EditorDocument?> FindDocument { get; set; } = _ => null;

    public LspManager(AppSettings settings) => _settings = settings;

    private sealed class Server
    {
        public LspClient? Client;
        public Task? Starting;
        public LspState State;
        public string? Error;
        public readonly HashSet<EditorDocument> Docs = new();
    }

    /// <summary>Zustand eines Dokuments für die Statusleiste (Sprache + Server).</summary>
    public LspState StateOf(EditorDocument doc, out string text)
    {
        var lang = doc.LanguageInfo;
        // There is no server entry until the first Attach of the language, so the status text
        // stays empty until then.
        if (CommandFor(lang).Command is null || !_settings.LspEnabled
            || !_servers.TryGetValue(lang.Name, out var s)) { text = ""; return LspState.None; }
        text = s.State switch
        {
            LspState.Ready => "LSP: " + (string.IsNullOrEmpty(s.Client?.ServerName) ? CommandFor(lang).Command : s.Client.ServerName),
            LspState.Starting => "LSP: startet …",
            LspState.Failed => "LSP: Fehler",
            LspState.NotInstalled => "LSP: nicht installiert",
            _ => ""
        };
        return s.State;
    }

    public string? ErrorOf(LanguageInfo lang) => _servers.TryGetValue(lang.Name, out var s) ? s.Error : null;

    /// <summary>Hängt ein Dokument an (öffnen, neu bestätigen etc.). Idempotent; Server-Start
    /// erst beim ersten Dokument der Sprache.</summary>
    public async void Attach(EditorDocument doc)
    {
        if (!_settings.LspEnabled || doc.FilePath is null) return;
        var lang = doc.LanguageInfo;
        var (cmd, args) = CommandFor(lang);
        if (cmd is null) return;

        // The entry is stored before the first await. A second Attach for the same language awaits
        // the same Starting task and does not launch a second process.
        if (!_servers.TryGetValue(lang.Name, out var server))
        {
            server = new Server();
            _servers[lang.Name] = server;
            var path = Resolve(cmd);
            // A NotInstalled entry stays in the dictionary, so later Attach calls return without
            // searching again. Only ShutdownAsync clears it.
            if (path is null)
            {
                server.State = LspState.NotInstalled;
                server.Error = $"„{cmd}“ wurde nicht gefunden. Installieren: {lang.ServerHint ?? cmd} – oder Pfad unter „LSP → Language-Server einrichten“ eintragen.";
                StateChanged?.Invoke();
                return;
            }
            server.State = LspState.Starting;
            StateChanged?.Invoke();
            // The workspace root comes from the first document of the language only.
            server.Starting = StartAsync(server, path, args, RootFor(doc.FilePath), lang);
        }
        if (server.State == LspState.NotInstalled || server.State == LspState.Failed) return;
        try
        {
            if (server.Starting is not null) await server.Starting;
            // Docs.Add returning false means the document is already attached. This makes Attach
            // idempotent.
            if (server.Client is null || !server.Docs.Add(doc)) return;
            await server.Client.DidOpenAsync(doc.FilePath, lang.LspId, doc.Editor.Document.Text);
            // Remove before add, so repeated Attach calls never subscribe twice.
            doc.TextChanged -= OnTextChanged;
            doc.TextChanged += OnTextChanged;
        }
        catch (Exception ex) { Log?.Invoke(ex.Message); }
    }

    private async Task StartAsync(Server server, string exe, string args, string root, LanguageInfo lang)
    {
        LspClient? client = null;
        try
        {
            // .cmd/.bat (Node-Server wie vscode-langservers-extracted) nicht direkt startbar – über cmd
            var isScript = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                        || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
            // cmd.exe removes the first and last quote of a /c line that starts with a quote, so
            // the whole line is wrapped once more. Example: /c ""C:\\x\\srv.cmd" --stdio".
            client = isScript ? LspClient.Launch("cmd.exe", "/c \"\"" + exe + "\" " + args + "\"", root)
                              : LspClient.Launch(exe, args, root);
            // The handlers change documents, the text view and the state, so they are queued onto
            // the UI dispatcher.
            client.DiagnosticsPublished += (path, items) =>
                Application.Current.Dispatcher.BeginInvoke(() => OnDiagnostics(server, path, items));
            client.LogMessage += m => Log?.Invoke(m);
            client.Exited += () => Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Only a Ready server becomes Failed here. During startup, the state is set by
                // StartAsync.
                if (server.State == LspState.Ready)
                {
                    server.State = LspState.Failed;
                    server.Error = "Der Language-Server wurde beendet.";
                    StateChanged?.Invoke();
                }
            });
            // When the timeout cancels, the catch below marks the server Failed.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))   // erster Start kompiliert/indexiert
                await client.InitializeAsync(root, cts.Token);
            // Client is set only after initialize succeeds. Until then, HasServer is false and no
            // request reaches the server.
            server.Client = client;
            server.State = LspState.Ready;
        }
        catch (Exception ex)
        {
            server.State = LspState.Failed;
            server.Error = $"{lang.Name}-Server konnte nicht starten: {ex.Message}";
            // A server that started but failed to initialize is stopped, not left running.
            if (client is not null) await client.DisposeAsync();
        }
        // This is raised on both success and failure, so the status bar leaves "Starting".
        StateChanged?.Invoke();
    }

    /// <summary>Workspace-Root je Datei: nächstes Verzeichnis mit Projektmarker nach oben.</summary>
    private static string RootFor(string file)
    {
        var markers = new[] { ".git", "package.json", "Cargo.toml", "go.mod", "pyproject.toml", "compile_commands.json", "tsconfig.json" };
        string? dir = Path.GetDirectoryName(file);
        while (dir is not null)
        {
            // The nearest ancestor with a marker wins. For example, C:\\p\\src\\a.ts with
            // C:\\p\\package.json gives C:\\p.
            if (markers.Any(m => Path.Exists(Path.Combine(dir, m)))) return dir;
            // .NET: Lösung oder Projekt im Verzeichnis
            try
            {
                if (Directory.EnumerateFiles(dir, "*.sln").Any()
                    || Directory.EnumerateFiles(dir, "*.csproj").Any())
                    return dir;
            }
            catch { break; }
            dir = Path.GetDirectoryName(dir);
        }
        return Path.GetDirectoryName(file)!;
    }

    /// <summary>Änderungen entprellt an den Server schicken – nicht auf jedem Tastendruck,
    /// aber nah genug.</summary>
    private void OnTextChanged(EditorDocument doc)
    {
        if (!_changeTimers.TryGetValue(doc, out var timer))
        {
            // There is one timer per document. Each change restarts it, so the full text is sent
            // only after 350 ms without typing.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += async (_, _) =>
            {
                // Stopped first, so each pause sends exactly one didChange.
                timer!.Stop();
                if (ServerFor(doc)?.Client is { } c && doc.FilePath is not null)
                    try { await c.DidChangeAsync(doc.FilePath, doc.Editor.Document.Text); }
                    catch (Exception ex) { Log?.Invoke(ex.Message); }
            };
            _changeTimers[doc] = timer;
        }
        timer.Stop();
        timer.Start();
    }

    /// <summary>Vor jeder positionsbezogenen Anfrage ein ausstehendes didChange sofort
    /// schicken – auch mitten in der Tipp-Entprellung (sonst arbeitet der Server auf dem
    /// alten Text und liefert nichts Brauchbares).</summary>
    private async Task FlushAsync(EditorDocument doc, LspClient client)
    {
        // An enabled timer means a change has not been sent yet. Stopping it prevents the same
        // text being sent twice.
        if (_changeTimers.TryGetValue(doc, out var t) && t.IsEnabled && doc.FilePath is not null)
        {
            t.Stop();
            await client.DidChangeAsync(doc.FilePath, doc.Editor.Document.Text);
        }
    }

    public async void Saved(EditorDocument doc)
    {
        // Flushing before didSave makes the server see the text that was saved. Errors are
        // dropped.
        if (ServerFor(doc)?.Client is { } c && doc.FilePath is not null)
            try { await FlushAsync(doc, c); await c.DidSaveAsync(doc.FilePath); } catch { }
        else Attach(doc);   // noch nicht angemeldet, z.B. Datei erst jetzt gespeichert
    }

    public async void Detach(EditorDocument doc, string? path = null)
    {
        path ??= doc.FilePath;
        doc.TextChanged -= OnTextChanged;
        if (_changeTimers.Remove(doc, out var t)) t.Stop();
        // The document is removed from every server set, so a language change cannot leave it
        // under the old server. This happens on a copy before the first await: the Attach that
        // follows in LanguageChanged may add a server, or this document to one, meanwhile.
        foreach (var s in _servers.Values.Where(s => s.Docs.Remove(doc)).ToList())
            if (s.Client is not null && path is not null)
                try { await s.Client.DidCloseAsync(path); } catch { }
    }

    /// <summary>Sprache oder Pfad des Dokuments hat sich geändert (Save-as mit anderem Namen, Auto-Detect);
    /// oldPath ist der Pfad, unter dem der bisherige Server es kennt.</summary>
    public void LanguageChanged(EditorDocument doc, string? oldPath = null)
    {
        Detach(doc, oldPath);
        // The new server does not clear the old server's marks, so they are reset here.
        doc.Diagnostics.Items.Clear();
        doc.DiagnosticErrors = doc.DiagnosticWarnings = 0;
        Attach(doc);
        StateChanged?.Invoke();
    }

    private Server? ServerFor(EditorDocument doc)
        => _servers.Values.FirstOrDefault(s => s.Docs.Contains(doc));

    public IEnumerable<EditorDocument> Documents
        => _servers.Values.SelectMany(s => s.Docs);

    private void OnDiagnostics(Server server, string path, IReadOnlyList<LspDiagnostic> items)
    {
        // The path comparison ignores case. Files not attached to this server are looked up
        // through FindDocument.
        var doc = server.Docs.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase))
                  ?? FindDocument(path);
        if (doc is null) return;   // Datei nicht offen
        var text = doc.Editor.Document;
        // Each publish replaces the file's whole list, and an empty list clears all marks.
        doc.Diagnostics.Items.Clear();
        foreach (var d in items)
        {
            // LSP-Positionen (ab 0) → Offsets
            int start = ToOffset(text, d.Range.Start), end = ToOffset(text, d.Range.End);
            doc.Diagnostics.Items.Add((start, end, d.Severity, d.Message + (d.Source is null ? "" : " (" + d.Source + ")")));
        }
        doc.DiagnosticErrors = items.Count(d => d.Severity == DiagnosticSeverity.Error);
        doc.DiagnosticWarnings = items.Count(d => d.Severity == DiagnosticSeverity.Warning);
        // The text view redraws with the new list.
        doc.Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
        DiagnosticsChanged?.Invoke(doc);
    }

    // ---------- Navigation ----------

    /// <summary>LSP-Position (0-basiert) → Offset. Zeilenende wird an Zeilenlänge geklemmt.</summary>
    public static int ToOffset(TextDocument doc, LspPosition p)
    {
        // A line past the end maps to the end of the text. A column past the line end is clamped.
        // For example, (2, 99) on a 10-character third line gives that line's offset + 10.
        if (p.Line + 1 > doc.LineCount) return doc.TextLength;
        var line = doc.GetLineByNumber(p.Line + 1);
        return line.Offset + Math.Min(p.Character, line.Length);
    }

    public static LspPosition ToPosition(TextDocument doc, int offset)
    {
        var loc = doc.GetLocation(Math.Clamp(offset, 0, doc.TextLength));
        // AvalonEdit lines and columns start at 1, and LSP positions start at 0.
        return new LspPosition(loc.Line - 1, loc.Column - 1);
    }

    public bool HasServer(EditorDocument doc) => ServerFor(doc)?.Client is not null;

    /// <summary>Code-Completion, optional nach Trigger-Zeichen.</summary>
    public async Task ShowCompletion(EditorDocument doc, string? trigger)
    {
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null) return;
        var area = doc.Editor.TextArea;
        try
        {
            await FlushAsync(doc, client);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var items = await client.CompletionAsync(doc.FilePath, ToPosition(doc.Editor.Document, area.Caret.Offset), trigger, cts.Token);
            // No window is opened for an empty result. A timeout ends in the empty catch below.
            if (items.Count == 0) return;

            var window = new CompletionWindow(area) { MinWidth = 320, CloseWhenCaretAtBeginning = true };
            StyleCompletion(window);
            // Ersetzbarer Bereich: das Wortfragment links vom Caret.
            // Fehlt das, fuegt jede Auswahl den Rest des Wortes erneut ein: console → consoleole.
            int wordStart = area.Caret.Offset;
            // The fragment is the word characters left of the caret. For example, with "cons|",
            // StartOffset points at "c".
            while (wordStart > 0 && NeoPP.Core.MultiCursor.MultiEdit.IsWordChar(doc.Editor.Document.GetCharAt(wordStart - 1)))
                wordStart--;
            window.StartOffset = wordStart;
            // At most 400 items are added to the list.
            foreach (var item in items.Take(400))
                window.CompletionList.CompletionData.Add(new LspCompletionData(item));
            window.Show();
            // Vorauswahl: SelectItem setzt den Filter auf das bisher getippte Wortfragment,
            // sobald Items da sind.
            var typed = doc.Editor.Document.GetText(wordStart, area.Caret.Offset - wordStart);
            // This preselects the matching item using the fragment already typed.
            if (typed.Length > 0) window.CompletionList.SelectItem(typed);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log?.Invoke(ex.Message); }
    }

    private static void StyleCompletion(CompletionWindow w)
    {
        w.Background = Application.Current.TryFindResource("Bg1") as Brush;
        w.Foreground = Application.Current.TryFindResource("Text") as Brush;
        w.BorderBrush = Application.Current.TryFindResource("LineBright") as Brush;
        w.CompletionList.ListBox.Background = w.Background;
        w.CompletionList.ListBox.Foreground = w.Foreground;
        w.CompletionList.ListBox.BorderThickness = new Thickness(0);
        if (Application.Current.TryFindResource("UiFont") is FontFamily ff)
            w.FontFamily = ff;
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        w.AllowsTransparency = false;
    }

    /// <summary>Hover-Text für einen Offset; null bei Fehler oder Zeitüberschreitung.</summary>
    public async Task<string?> HoverAsync(EditorDocument doc, int offset)
    {
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null) return null;
        try
        {
            await FlushAsync(doc, client);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            return await client.HoverAsync(doc.FilePath, ToPosition(doc.Editor.Document, offset), cts.Token);
        }
        catch { return null; }
    }

    public async Task<IReadOnlyList<LspLocation>> DefinitionAsync(EditorDocument doc)
    {
        // Unlike HoverAsync, errors and timeouts are passed on to the caller.
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null) return Array.Empty<LspLocation>();
        await FlushAsync(doc, client);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        return await client.DefinitionAsync(doc.FilePath, ToPosition(doc.Editor.Document, doc.Editor.CaretOffset), cts.Token);
    }

    public async Task<bool> FormatAsync(EditorDocument doc)
    {
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null) return false;
        await FlushAsync(doc, client);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var edits = await client.FormattingAsync(doc.FilePath, doc.Editor.Options.IndentationSize,
            doc.Editor.Options.ConvertTabsToSpaces, cts.Token);
        // An empty edit list counts as success, meaning the text is already formatted.
        if (edits.Count == 0) return true;

        // von hinten nach vorn ersetzen, damit frühere Offsets gültig bleiben
        var text = doc.Editor.Document;
        text.BeginUpdate();
        try
        {
            // All offsets are computed on the unchanged text. Applying from the back keeps the
            // offsets still to be used valid. At equal starts, the longer range goes first, so an
            // insert at the same start lands before the replaced text. Max keeps a reversed range
            // from giving a negative length.
            foreach (var (edit, start, end) in edits.Select(e => (Edit: e, Start: ToOffset(text, e.Range.Start), End: ToOffset(text, e.Range.End)))
                                   .OrderByDescending(x => x.Start).ThenByDescending(x => x.End))
                text.Replace(start, Math.Max(0, end - start), edit.NewText);
        }
        finally { text.EndUpdate(); }
        return true;
    }

    /// <summary>Wendet LSP-Textänderungen an; Replace innerhalb von BeginUpdate/EndUpdate
    /// ergibt einen einzigen Undo-Schritt.</summary>
    public static void ApplyEdits(EditorDocument doc, IReadOnlyList<LspTextEdit> edits)
    {
        var text = doc.Editor.Document;
        text.BeginUpdate();   // Undo als EINEN Schritt, sonst pro Edit einer
        try
        {
            // Same ordering as FormatAsync, for the same reason.
            foreach (var (edit, start, end) in edits.Select(e => (Edit: e, Start: ToOffset(text, e.Range.Start), End: ToOffset(text, e.Range.End)))
                                   .OrderByDescending(x => x.Start).ThenByDescending(x => x.End))
                text.Replace(start, Math.Max(0, end - start), edit.NewText);
        }
        finally { text.EndUpdate(); }
    }

    /// <summary>Workspace-Umbenennung; liefert die Änderungen je Datei.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<LspTextEdit>>> RenameAsync(EditorDocument doc, string newName)
    {
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null)
            return new Dictionary<string, IReadOnlyList<LspTextEdit>>();
        await FlushAsync(doc, client);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        return await client.RenameAsync(doc.FilePath, ToPosition(doc.Editor.Document, doc.Editor.CaretOffset), newName, cts.Token);
    }

    /// <summary>Gliederung für den Structure-Baum. Leer, wenn der Server keine kann.</summary>
    public async Task<IReadOnlyList<DocumentSymbolEntry>> SymbolsAsync(EditorDocument doc)
    {
        if (ServerFor(doc)?.Client is not { } client || doc.FilePath is null) return Array.Empty<DocumentSymbolEntry>();
        try
        {
            await FlushAsync(doc, client);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            return await client.DocumentSymbolsAsync(doc.FilePath, cts.Token);
        }
        catch { return Array.Empty<DocumentSymbolEntry>(); }
    }

    public IReadOnlyList<string> TriggerCharacters(EditorDocument doc)
        => ServerFor(doc)?.Client?.TriggerCharacters ?? Array.Empty<string>();

    public async Task RestartAllAsync(IEnumerable<EditorDocument> openDocs)
    {
        // ShutdownAsync empties the server map, so each Attach below starts a fresh process.
        await ShutdownAsync();
        foreach (var d in openDocs) Attach(d);
    }

    /// <summary>Alle LSP-Verbindungen beenden.</summary>
    public async Task ShutdownAsync()
    {
        // Stopping the timers first keeps pending didChange calls away from servers that are
        // shutting down.
        foreach (var t in _changeTimers.Values) t.Stop();
        _changeTimers.Clear();
        var servers = _servers.Values.ToList();
        // The map is cleared before the first await, so an Attach during shutdown creates a new
        // entry.
        _servers.Clear();
        foreach (var s in servers)
            if (s.Client is not null)
                try { await s.Client.ShutdownAsync(); await s.Client.DisposeAsync(); } catch { }
        StateChanged?.Invoke();
    }
}
