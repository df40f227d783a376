/*
 * Runs a language server, either started as a child process with redirected stdio or reached over
 * given streams, and speaks LSP to it through a JsonRpcConnection. InitializeAsync must run first:
 * it stores the server's capabilities and trigger characters, which Supports and completion rely
 * on. The didOpen/didChange/didClose methods keep a per-URI version counter that each full-text
 * change increments. Request methods turn JSON replies into IDE records (completions, locations,
 * edits, symbols). Server notifications become the DiagnosticsPublished and LogMessage events.
 * Static helpers convert between paths and file URIs and apply text edits to a string.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace NeoPP.Core.Lsp;

/// <summary>
/// Language-Server-Client: startet einen LSP-Server (z.B. Jedi-LS oder pyright) als
/// Unterprozess, führt den Lebenszyklus (initialize → textDocument/didOpen → …) und
/// übersetzt LSP-Ergebnisse in IDE-Typen.
/// </summary>
public sealed class LspClient : IAsyncDisposable
{
    private readonly JsonRpcConnection _rpc;
    private readonly Process? _process;
    /// <summary>
    /// Holds the last version sent per document; DidOpenAsync sets it, DidChangeAsync increments it
    /// and DidCloseAsync removes it.
    /// </summary>
    private readonly Dictionary<string, int> _versions = new(StringComparer.Ordinal); // uri → Dokument-Version
    /// <summary>
    /// Stays empty until InitializeAsync replaces it, so Supports returns false for every
    /// capability before initialization.
    /// </summary>
    private JsonObject _serverCaps = new();

    /// <summary>
    /// Stays "" until initialization, and also if the server sends no serverInfo.name.
    /// </summary>
    public string ServerName { get; private set; } = "";
    /// <summary>
    /// Taken from completionProvider.triggerCharacters at initialization; empty strings are
    /// dropped.
    /// </summary>
    public IReadOnlyList<string> TriggerCharacters { get; private set; } = Array.Empty<string>();

    /// <summary>(uri, diagnostics) – wird bei textDocument/publishDiagnostics des Servers gefeuert.</summary>
    public event Action<string, IReadOnlyList<LspDiagnostic>>? DiagnosticsPublished;
    /// <summary>Log-Nachrichten des Servers (window/logMessage + stderr).</summary>
    public event Action<string>? LogMessage;
    public event Action? Exited;

    /// <summary>
    /// True for stream-connected clients with no process, and for launched servers until the
    /// process exits.
    /// </summary>
    public bool IsRunning => _process is not { HasExited: true };

    /// <summary>Für Tests/pyright-über-stdio mit bereits geöffneten Streams.</summary>
    public static LspClient Connect(Stream fromServer, Stream toServer)
    {
        var rpc = new JsonRpcConnection(fromServer, toServer);
        // Passing no process means IsRunning stays true and disposal only closes the connection.
        var c = new LspClient(rpc, null);
        // Start is called only after the constructor has wired the notification, request and close
        // handlers.
        rpc.Start();
        return c;
    }

    public static LspClient Launch(string command, string arguments, string workingDirectory)
    {
        var psi = new ProcessStartInfo(command, arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // A null working directory falls back to this process's current directory.
        psi.WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory;
        psi.StandardOutputEncoding = null; // binär lassen, JsonRpcConnection liest den BaseStream

        var p = Process.Start(psi) ?? throw new InvalidOperationException("Language-Server konnte nicht gestartet werden.");
        var rpc = new JsonRpcConnection(p.StandardOutput.BaseStream, p.StandardInput.BaseStream);
        var client = new LspClient(rpc, p);
        // Each non-empty stderr line from the server is raised through LogMessage; empty lines are
        // ignored.
        p.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } d) client.LogMessage?.Invoke(d); };
        p.BeginErrorReadLine();
        rpc.Start();
        return client;
    }

    private LspClient(JsonRpcConnection rpc, Process? process)
    {
        // Subscribing here ties server notifications, server-to-client requests and stream closure
        // to this instance.
        _rpc = rpc; _process = process;
        _rpc.Notification += OnNotification;
        _rpc.RequestHandler = OnServerRequest;
        // Wenn der Stream endet, signalisieren wir Exited-Handlern.
        _rpc.Closed += _ =>
        {
            Exited?.Invoke();
        };
    }

    public async Task InitializeAsync(string? rootPath, CancellationToken ct = default)
    {
        // Without a root path, rootUri and workspaceFolders are both sent as JSON null.
        string? rootUri = rootPath is null ? null : PathToUri(rootPath);
        var init = new JsonObject
        {
            ["processId"] = Environment.ProcessId,
            ["clientInfo"] = new JsonObject { ["name"] = "Neo++", ["version"] = "1.0" },
            ["locale"] = "de",
            ["rootUri"] = rootUri,
            ["workspaceFolders"] = rootUri is null ? null : new JsonArray(new JsonNode?[]
            {
                new JsonObject { ["uri"] = rootUri, ["name"] = Path.GetFileName(rootPath!.TrimEnd('\\', '/')) },
            }),
            ["capabilities"] = JsonNode.Parse("""
            {
              "textDocument": {
                "synchronization": { "didSave": true, "dynamicRegistration": false },
                "completion": { "completionItem": { "snippetSupport": false, "documentationFormat": ["plaintext","markdown"], "insertReplaceSupport": false }, "contextSupport": true },
                "hover": { "contentFormat": ["plaintext","markdown"] },
                "definition": { "linkSupport": false },
                "documentSymbol": { "hierarchicalDocumentSymbolSupport": true },
                "formatting": {},
                "rename": { "prepareSupport": false },
                "publishDiagnostics": { "relatedInformation": false }
              },
              "workspace": { "configuration": true, "workspaceFolders": true, "applyEdit": false },
              "window": { "workDoneProgress": false }
            }
            """)!,
        };
        // A missing or null reply leaves capabilities empty and ServerName blank instead of
        // throwing.
        var res = await _rpc.RequestAsync("initialize", init, ct).ConfigureAwait(false);
        _serverCaps = res?["capabilities"] as JsonObject ?? new JsonObject();
        ServerName = res?["serverInfo"]?["name"]?.GetValue<string>() ?? "";
        // Only string entries of the array survive, so ["." , ""] yields just ".".
        TriggerCharacters = (_serverCaps["completionProvider"]?["triggerCharacters"] as JsonArray)
            ?.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList() ?? new List<string>();
        // The initialized notification is sent only after the initialize reply has been processed,
        // as the protocol requires before other traffic.
        await _rpc.NotifyAsync("initialized", new JsonObject(), ct).ConfigureAwait(false);
    }

    public bool Supports(string capability)
    {
        // A capability counts as supported when the key exists and its JSON text is not "false":
        // true, an options object such as {} or a number all count, while a missing key or an
        // explicit false do not.
        var v = _serverCaps[capability];
        return v is not null && v.ToString() != "false";
    }

    // ---------- Dokument-Synchronisation ----------

    public Task DidOpenAsync(string path, string languageId, string text)
    {
        string uri = PathToUri(path);
        // Opening always resets the version to 1, even if the document was opened before without
        // closing.
        _versions[uri] = 1;
        return _rpc.NotifyAsync("textDocument/didOpen", new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = languageId, ["version"] = 1, ["text"] = text },
        });
    }

    public Task DidChangeAsync(string path, string text)
    {
        string uri = PathToUri(path);
        // A change for a document that was never opened starts at 1; an open one at version 3
        // sends 4.
        int v = _versions.TryGetValue(uri, out var cur) ? cur + 1 : 1;
        _versions[uri] = v;
        return _rpc.NotifyAsync("textDocument/didChange", new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = uri, ["version"] = v },
            ["contentChanges"] = new JsonArray(new JsonObject { ["text"] = text }), // volle Sync-Methode
        });
    }

    public Task DidSaveAsync(string path) =>
        _rpc.NotifyAsync("textDocument/didSave", new JsonObject { ["textDocument"] = Doc(path) });

    public Task DidCloseAsync(string path)
    {
        // Dropping the counter means a later reopen or change starts again at version 1.
        _versions.Remove(PathToUri(path));
        return _rpc.NotifyAsync("textDocument/didClose", new JsonObject { ["textDocument"] = Doc(path) });
    }

    // ---------- Anfragen → IDE-Typen ----------

    public async Task<IReadOnlyList<CompletionEntry>> CompletionAsync(string path, LspPosition pos, string? triggerCharacter, CancellationToken ct = default)
    {
        var p = DocPos(path, pos);
        // Per LSP, triggerKind 2 means a trigger character was typed and 1 means explicit
        // invocation.
        p["context"] = triggerCharacter is not null
            ? new JsonObject { ["triggerKind"] = 2, ["triggerCharacter"] = triggerCharacter }
            : new JsonObject { ["triggerKind"] = 1 };
        var res = await _rpc.RequestAsync("textDocument/completion", p, ct).ConfigureAwait(false);
        // The reply may be a bare item array or a CompletionList object carrying the array in
        // "items"; anything else gives an empty result.
        var items = (res as JsonArray) ?? res?["items"] as JsonArray;
        if (items is null) return Array.Empty<CompletionEntry>();
        var list = new List<CompletionEntry>(items.Count);
        foreach (var item in items.OfType<JsonObject>())
        {
            string label = item["label"]?.GetValue<string>() ?? "";
            LspTextEdit? edit = null;
            // A textEdit is used only when it is the plain {range,newText} form; its text falls
            // back to the label.
            if (item["textEdit"] is JsonObject te && te["range"] is JsonObject tr)
                edit = new LspTextEdit(ParseRange(tr), te["newText"]?.GetValue<string>() ?? label);
            list.Add(new CompletionEntry(
                label,
                item["kind"]?.GetValue<int>() ?? 1,
                item["detail"]?.GetValue<string>(),
                item["insertText"]?.GetValue<string>() ?? label,
                MarkupText(item["documentation"]),
                item["sortText"]?.GetValue<string>(),
                edit));
        }
        // Items are ordered by sortText, or label when missing, using ordinal comparison, so "a"
        // sorts after "Zeta".
        return list.OrderBy(c => c.SortText ?? c.Label, StringComparer.Ordinal).ToList();
    }

    public async Task<string?> HoverAsync(string path, LspPosition pos, CancellationToken ct = default)
    {
        var res = await _rpc.RequestAsync("textDocument/hover", DocPos(path, pos), ct).ConfigureAwait(false);
        // A null reply means the server has nothing to show at that position.
        if (res is null) return null;
        return MarkupText(res["contents"]);
    }

    public async Task<IReadOnlyList<LspLocation>> DefinitionAsync(string path, LspPosition pos, CancellationToken ct = default)
    {
        var res = await _rpc.RequestAsync("textDocument/definition", DocPos(path, pos), ct).ConfigureAwait(false);
        var list = new List<LspLocation>();
        void Add(JsonNode? n)
        {
            if (n is not JsonObject o) return;
            // Handles both Location (uri/range) and LocationLink (targetUri/targetSelectionRange)
            // shapes; objects missing either part are skipped.
            string? uri = o["uri"]?.GetValue<string>() ?? o["targetUri"]?.GetValue<string>();
            var rng = o["range"] as JsonObject ?? o["targetSelectionRange"] as JsonObject;
            if (uri is not null && rng is not null) list.Add(new LspLocation(uri, ParseRange(rng)));
        }
        // The reply may be a single object, an array, or null, which yields an empty list.
        if (res is JsonArray arr) foreach (var n in arr) Add(n); else Add(res);
        return list;
    }

    public async Task<IReadOnlyList<LspTextEdit>> FormattingAsync(string path, int tabSize, bool insertSpaces, CancellationToken ct = default)
    {
        var p = new JsonObject
        {
            ["textDocument"] = Doc(path),
            ["options"] = new JsonObject { ["tabSize"] = tabSize, ["insertSpaces"] = insertSpaces },
        };
        var res = await _rpc.RequestAsync("textDocument/formatting", p, ct).ConfigureAwait(false);
        // A null or non-array reply produces no edits.
        return ParseEdits(res as JsonArray);
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<LspTextEdit>>> RenameAsync(string path, LspPosition pos, string newName, CancellationToken ct = default)
    {
        var p = DocPos(path, pos);
        p["newName"] = newName;
        var res = await _rpc.RequestAsync("textDocument/rename", p, ct).ConfigureAwait(false);
        // Keys are local paths compared case-insensitively, so two URIs that differ only in case
        // merge into one entry.
        var changes = new Dictionary<string, IReadOnlyList<LspTextEdit>>(StringComparer.OrdinalIgnoreCase);
        if (res?["changes"] is JsonObject ch)
            foreach (var (uri, nodes) in ch)
                changes[UriToPath(uri)] = ParseEdits(nodes as JsonArray);
        // documentChanges is read after changes, so for the same path its edits replace the ones
        // from changes; entries without a textDocument URI, such as file operations, are skipped.
        if (res?["documentChanges"] is JsonArray dc)
            foreach (var dcj in dc.OfType<JsonObject>())
            {
                string? uri = dcj["textDocument"]?["uri"]?.GetValue<string>();
                if (uri is not null)
                    changes[UriToPath(uri)] = ParseEdits(dcj["edits"] as JsonArray);
            }
        return changes;
    }

    public async Task<IReadOnlyList<DocumentSymbolEntry>> DocumentSymbolsAsync(string path, CancellationToken ct = default)
    {
        var res = await _rpc.RequestAsync("textDocument/documentSymbol", new JsonObject { ["textDocument"] = Doc(path) }, ct).ConfigureAwait(false);
        // A non-array reply, including null, yields an empty list.
        return res is JsonArray arr ? ParseSymbols(arr) : new List<DocumentSymbolEntry>();
    }

    private static List<DocumentSymbolEntry> ParseSymbols(JsonArray arr)
    {
        var list = new List<DocumentSymbolEntry>();
        foreach (var o in arr.OfType<JsonObject>())
        {
            // Hierarchical DocumentSymbol entries use selectionRange (or range), flat
            // SymbolInformation entries use location.range; entries with none of these are
            // dropped.
            var selOrRange = o["selectionRange"] as JsonObject ?? o["range"] as JsonObject ?? o["location"]?["range"] as JsonObject;
            if (selOrRange is null) continue;
            var children = o["children"] as JsonArray;
            list.Add(new DocumentSymbolEntry(o["name"]?.GetValue<string>() ?? "", o["kind"]?.GetValue<int>() ?? 0,
                ParseRange(selOrRange), o["detail"]?.GetValue<string>(),
                children is null ? new List<DocumentSymbolEntry>() : ParseSymbols(children)));
        }
        return list;
    }

    // ---------- Lebenszyklus ----------

    public async Task ShutdownAsync()
    {
        try
        {
            // The shutdown request is cancelled after three seconds so an unresponsive server
            // cannot block closing.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _rpc.RequestAsync("shutdown", null, cts.Token).ConfigureAwait(false);
            // Exit is sent only if shutdown completed; any failure in either step is swallowed.
            await _rpc.NotifyAsync("exit", null).ConfigureAwait(false);
        }
        catch { /* Server ist evtl. schon weg */ }
    }

    public async ValueTask DisposeAsync()
    {
        // The connection is disposed first, then the process gets 1.5 seconds to end on its own
        // before its whole process tree is killed.
        await _rpc.DisposeAsync().ConfigureAwait(false);
        if (_process is { HasExited: false })
        {
            try { if (!_process.WaitForExit(1500)) _process.Kill(entireProcessTree: true); }
            catch { /* Prozess ist evtl. schon weg */ }
        }
        _process?.Dispose();
    }

    // ---------- Interna ----------

    private void OnNotification(string method, JsonNode? p)
    {
        if (method == "textDocument/publishDiagnostics")
        {
            string? uri = p?["uri"]?.GetValue<string>();
            if (uri is null) return;
            var list = new List<LspDiagnostic>();
            // A missing diagnostics array is treated as empty, which still raises the event with
            // an empty list for that document.
            foreach (var d in (p?["diagnostics"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if (d["range"] is not JsonObject r) continue;
                // Missing severity defaults to 1 (Error); code is taken as text because it may be
                // a number or a string.
                list.Add(new LspDiagnostic(ParseRange(r), (DiagnosticSeverity)(d["severity"]?.GetValue<int>() ?? 1),
                    d["message"]?.GetValue<string>() ?? "", d["source"]?.GetValue<string>(), d["code"]?.ToString()));
            }
            DiagnosticsPublished?.Invoke(UriToPath(uri), list);
        }
        else if (method == "window/logMessage" || method == "window/showMessage")
        {
            // Both log and show messages go to the same LogMessage event.
            string? m = p?["message"]?.GetValue<string>();
            if (m is not null) LogMessage?.Invoke(m);
        }
    }

    private static JsonNode? OnServerRequest(string method, JsonNode? p)
    {
        if (method == "workspace/configuration")
        {
            var items = p?["items"] as JsonArray ?? new JsonArray();
            // The reply must hold one entry per requested item; each is null, e.g. two items give
            // [null,null].
            return new JsonArray(items.Select(_ => (JsonNode?)null).ToArray()); // keine Einstellungen
        }
        if (method == "workspace/workspaceFolders") return null;
        return null;
    }

    private static JsonObject Doc(string path) => new() { ["uri"] = PathToUri(path) };

    private static JsonObject DocPos(string path, LspPosition pos) => new()
    {
        ["textDocument"] = Doc(path),
        ["position"] = new JsonObject { ["line"] = pos.Line, ["character"] = pos.Character },
    };

    /// <summary>
    /// Missing line or character fields become 0.
    /// </summary>
    private static LspRange ParseRange(JsonObject r) => new(
        new LspPosition(r["start"]?["line"]?.GetValue<int>() ?? 0, r["start"]?["character"]?.GetValue<int>() ?? 0),
        new LspPosition(r["end"]?["line"]?.GetValue<int>() ?? 0, r["end"]?["character"]?.GetValue<int>() ?? 0));

    private static List<LspTextEdit> ParseEdits(JsonArray? arr)
    {
        if (arr is null) return new List<LspTextEdit>();
        return arr.OfType<JsonObject>()
            .Where(e => e["range"] is JsonObject)
            .Select(e => new LspTextEdit(ParseRange((JsonObject)e["range"]!), e["newText"]?.GetValue<string>() ?? ""))
            .ToList();
    }

    /// <summary>MarkupContent (kind/value), MarkupContent[], MarkedString oder String → Text.</summary>
    internal static string? MarkupText(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v => v.GetValue<string>(),
        JsonArray a => string.Join("\n\n", a.Select(MarkupText).Where(s => !string.IsNullOrEmpty(s))),
        JsonObject o => o["value"]?.GetValue<string>(), // MarkupContent / MarkedString {language, value}
        _ => null,
    };

    /// <summary>
    /// The path is made absolute first, and AbsoluteUri escapes characters, e.g. a space becomes
    /// %20.
    /// </summary>
    public static string PathToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    public static string UriToPath(string uri)
    {
        // Only absolute file URIs become local paths; any other string is returned unchanged.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile) return u.LocalPath;
        return uri;
    }

    /// <summary>LSP-SymbolKind (1–26) → Anzeigename in der Funktionsliste; Unbekanntes heißt „Symbol“.</summary>
    public static string KindName(int kind) => kind is >= 1 and <= 26
        ? SymbolKindNames[kind - 1]
        : "Symbol";

    /// <summary>
    /// Ordered by LSP SymbolKind, so kind 5 maps to index 4, "Klasse".
    /// </summary>
    private static readonly string[] SymbolKindNames =
    [
        "Datei", "Modul", "Namespace", "Paket", "Klasse", "Methode", "Eigenschaft", "Feld", "Konstruktor",
        "Enum", "Schnittstelle", "Funktion", "Variable", "Konstante", "Zeichenkette", "Zahl", "Wahrheitswert",
        "Array", "Objekt", "Schlüssel", "Null", "Enum-Wert", "Struktur", "Ereignis", "Operator", "Typparameter",
    ];

    /// <summary>Wendet TextEdits rückwärts an (von hinten nach vorn, sonst verrutschen die Offsets).</summary>
    public static string ApplyEdits(string text, IEnumerable<LspTextEdit> edits)
    {
        // Records the offset at which each line starts, treating "\r\n", "\n" and a lone "\r" each
        // as one line break; for "ab\r\ncd" this gives [0,4].
        var lineStarts = new List<int> { 0 };
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') { lineStarts.Add(i + 2); i++; }
            else if (text[i] is '\n' or '\r') lineStarts.Add(i + 1);
        }
        // Converts a position to an offset: in "ab\r\ncd", (1,1) gives 4+1=5; lines past the end,
        // and offsets beyond the text, are clamped to the text length.
        int Off(LspPosition p) => p.Line < lineStarts.Count ? Math.Min(text.Length, lineStarts[p.Line] + p.Character) : text.Length;

        // Sorting by start and then end, both descending, means each edit only touches text after
        // the ones still to be applied, so their earlier offsets stay valid.
        var resolved = edits.Select(e => (Edit: e, Start: Off(e.Range.Start), End: Off(e.Range.End)))
                            .OrderByDescending(x => x.Start).ThenByDescending(x => x.End).ToList();
        var sb = new System.Text.StringBuilder(text);
        // An end before its start removes nothing and only inserts the new text.
        foreach (var o in resolved) sb.Remove(o.Start, Math.Max(0, o.End - o.Start)).Insert(o.Start, o.Edit.NewText);
        return sb.ToString();
    }
}
