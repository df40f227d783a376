/*
 * Drives LspClient against LspPeer, a scripted server on two in-memory pipes, one per direction.
 * In most tests a client call is started, the peer reads the framed request, checks its method and
 * answers with the same id, and the parsed result is compared with expected records.
 * Notifications, error replies, cancellation and a throwing event handler go over the same pipes,
 * while ApplyEdits is checked without a connection.
 */
using System.IO.Pipelines;
using System.Text;
using System.Text.Json.Nodes;
using NeoPP.Core.Lsp;

namespace NeoPP.Core.Tests;

/// <summary>Kleiner Server auf In-Memory-Pipes: liest die gerahmten Nachrichten des Clients und antwortet.</summary>
internal sealed class LspPeer : IAsyncDisposable
{
    /// <summary>
    /// Every read and wait is bounded by this timeout, so a client that never writes fails the test
    /// instead of hanging it.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    /// <summary>"@R" in gesendetem JSON steht für diesen Bereich.</summary>
    public const string R = """{"start":{"line":1,"character":2},"end":{"line":3,"character":4}}""";
    /// <summary>
    /// _toServer carries client output to the peer and _toClient carries the peer's replies back;
    /// the client holds the opposite end of each.
    /// </summary>
    private readonly Pipe _toClient = new(), _toServer = new();
    private readonly Stream _in, _out;
    public LspClient Client { get; }

    public LspPeer()
    {
        Client = LspClient.Connect(_toClient.Reader.AsStream(), _toServer.Writer.AsStream());
        _in = _toServer.Reader.AsStream();
        _out = _toClient.Writer.AsStream();
    }

    /// <summary>
    /// Reads bytes one at a time until the header ends in a blank line, that is, the last byte is
    /// \n and so is the third from last, as in \r\n\r\n. Only a single Content-Length header is
    /// expected. The text after ':' still carries the trailing CRLFs, which int.Parse accepts as
    /// whitespace, and exactly that many body bytes are then read.
    /// </summary>
    public async Task<JsonObject> ReadAsync()
    {
        using var cts = new CancellationTokenSource(Timeout);
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || head[^1] != '\n' || head[^3] != '\n')
        {
            await _in.ReadExactlyAsync(one, cts.Token);
            head.Add(one[0]);
        }
        var body = new byte[int.Parse(Encoding.ASCII.GetString([.. head]).Split(':')[1])];
        await _in.ReadExactlyAsync(body, cts.Token);
        return JsonNode.Parse(body)!.AsObject();
    }

    public async Task SendAsync(string json)
    {
        var body = Encoding.UTF8.GetBytes(json.Replace("@R", R));
        await _out.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n").Concat(body).ToArray());
        await _out.FlushAsync();
    }

    /// <summary>Ruft den Client auf, erwartet die Anfrage <paramref name="method"/> und antwortet mit <paramref name="result"/>.</summary>
    public async Task<(T Result, JsonObject Request)> RunAsync<T>(Func<LspClient, Task<T>> call, string method, string result)
    {
        // The call is started before reading, so the client writes its request first. The reply
        // echoes the request id as raw JSON, whether number or string.
        var task = call(Client);
        var request = await ReadAsync();
        Assert.Equal(method, (string?)request["method"]);
        await SendAsync($$"""{"jsonrpc":"2.0","id":{{request["id"]!.ToJsonString()}},"result":{{result}}}""");
        return (await task.WaitAsync(Timeout), request);
    }

    /// <summary>
    /// Disposing the client and then completing both writers ends any pending pipe reads on either
    /// side.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        await _toClient.Writer.CompleteAsync();
        await _toServer.Writer.CompleteAsync();
    }
}

public class LspClientTests
{
    private const string Path = "/tmp/a.cs";
    private static readonly LspRange Range = new(new(1, 2), new(3, 4));

    /// <summary>
    /// Trigger characters drop empty strings and nulls. A capability counts as supported when it is
    /// true or an object, and not when false or absent. The workspace folder name is the last path
    /// segment despite the trailing slash, and the client follows the reply with an initialized
    /// notification.
    /// </summary>
    [Fact]
    public async Task Initialize_reads_trigger_characters_and_capabilities()
    {
        await using var peer = new LspPeer();
        var (_, request) = await peer.RunAsync(async c => { await c.InitializeAsync("/tmp/proj/"); return 0; }, "initialize",
            """{"capabilities":{"completionProvider":{"triggerCharacters":[".","",null,"::"]},"hoverProvider":true,"definitionProvider":{},"renameProvider":false},"serverInfo":{"name":"srv"}}""");
        Assert.Equal("proj", (string?)request["params"]!["workspaceFolders"]![0]!["name"]);
        Assert.Equal("initialized", (string?)(await peer.ReadAsync())["method"]);
        var c = peer.Client;
        Assert.Equal("srv", c.ServerName);
        Assert.Equal([".", "::"], c.TriggerCharacters);
        Assert.Equal([true, true, false, false],
            new[] { "hoverProvider", "definitionProvider", "renameProvider", "referencesProvider" }.Select(c.Supports));
    }

    /// <summary>
    /// The file URI becomes a plain path. Severity 2 maps to Warning and a missing severity to
    /// Error, a numeric code becomes its string, a missing source is null, and a diagnostic without
    /// a range is dropped.
    /// </summary>
    [Fact]
    public async Task PublishDiagnostics_raises_event_with_path()
    {
        await using var peer = new LspPeer();
        var got = new TaskCompletionSource<(string, IReadOnlyList<LspDiagnostic>)>();
        peer.Client.DiagnosticsPublished += (p, d) => got.TrySetResult((p, d));
        await peer.SendAsync("""
            {"jsonrpc":"2.0","method":"textDocument/publishDiagnostics","params":{"uri":"file:///tmp/a.cs","diagnostics":[
              {"range":@R,"severity":2,"message":"m","source":"cs","code":42},{"range":@R,"message":"n","code":"X1"},{"message":"ohne Bereich"}]}}
            """);
        var (path, list) = await got.Task.WaitAsync(LspPeer.Timeout);
        Assert.Equal(Path, path);
        Assert.Equal([new(Range, DiagnosticSeverity.Warning, "m", "cs", "42"), new(Range, DiagnosticSeverity.Error, "n", null, "X1")], list);
    }

    /// <summary>
    /// A null trigger sends triggerKind 1 and a trigger character sends 2. Both a bare array and a
    /// CompletionList are read. Items are ordered by sortText, falling back to the label, so c
    /// ("0") precedes b ("b") precedes a ("z"). A missing kind becomes 1, insertText falls back to
    /// the label, and markup documentation yields its value.
    /// </summary>
    [Theory]
    [InlineData(false, null, 1)]
    [InlineData(true, ".", 2)]
    public async Task Completion_array_or_list_sorted_by_sortText(bool asList, string? trigger, int triggerKind)
    {
        await using var peer = new LspPeer();
        var items = """
            [{"label":"b"},{"label":"a","kind":3,"sortText":"z","textEdit":{"range":@R,"newText":"aa"}},
             {"label":"c","sortText":"0","insertText":"c()","documentation":{"kind":"markdown","value":"doc"}}]
            """;
        var (list, request) = await peer.RunAsync(c => c.CompletionAsync(Path, new(1, 2), trigger), "textDocument/completion",
            asList ? $$"""{"isIncomplete":false,"items":{{items}}}""" : items);
        Assert.Equal(triggerKind, (int)request["params"]!["context"]!["triggerKind"]!);
        Assert.Equal([new("c", 1, null, "c()", "doc", "0"), new("b", 1, null, "b"), new("a", 3, null, "a", null, "z", new(Range, "aa"))], list);
    }

    /// <summary>
    /// A single Location, an array of LocationLinks read through targetSelectionRange, and null are
    /// all accepted. An entry without any range, like c.cs, is skipped, so the expected list
    /// repeats b.cs count times.
    /// </summary>
    [Theory]
    [InlineData("""{"uri":"file:///tmp/b.cs","range":@R}""", 1)]
    [InlineData("""[{"targetUri":"file:///tmp/b.cs","targetRange":{},"targetSelectionRange":@R},{"uri":"file:///tmp/c.cs"}]""", 1)]
    [InlineData("null", 0)]
    public async Task Definition_location_or_location_link(string result, int count)
    {
        await using var peer = new LspPeer();
        var (list, _) = await peer.RunAsync(c => c.DefinitionAsync(Path, new(0, 0)), "textDocument/definition", result);
        Assert.Equal(Enumerable.Repeat(new LspLocation("file:///tmp/b.cs", Range), count), list);
    }

    [Fact]
    public async Task Rename_merges_changes_and_documentChanges_by_path()
    {
        await using var peer = new LspPeer();
        var (edits, request) = await peer.RunAsync(c => c.RenameAsync(Path, new(0, 0), "neu"), "textDocument/rename", """
            {"changes":{"file:///tmp/a.cs":[{"range":@R,"newText":"alt"}],"file:///tmp/b.cs":[{"range":@R,"newText":"b"}]},
             "documentChanges":[{"textDocument":{"uri":"file:///tmp/A.cs","version":3},"edits":[{"range":@R,"newText":"neu"}]}]}
            """);
        Assert.Equal("neu", (string?)request["params"]!["newName"]);
        Assert.Equal(["/tmp/a.cs", "/tmp/b.cs"], edits.Keys.Order());
        Assert.Equal([new(Range, "neu")], edits["/tmp/a.cs"]);
        Assert.Equal([new(Range, "b")], edits["/tmp/b.cs"]);
    }

    /// <summary>
    /// Hierarchical symbols prefer selectionRange and fall back to range when it is missing, as for
    /// M. Flat SymbolInformation takes location.range and gets an empty, not null, child list, and
    /// the entry without any range is dropped.
    /// </summary>
    [Fact]
    public async Task DocumentSymbols_with_children_and_flat_locations()
    {
        await using var peer = new LspPeer();
        var (symbols, _) = await peer.RunAsync(c => c.DocumentSymbolsAsync(Path), "textDocument/documentSymbol", """
            [{"name":"C","kind":5,"range":{},"selectionRange":@R,"children":[{"name":"M","kind":6,"range":@R,"detail":"void"}]},
             {"name":"flat","kind":12,"location":{"uri":"file:///tmp/a.cs","range":@R}},{"name":"ohne"}]
            """);
        Assert.Equal([("C", 5, Range, 1), ("flat", 12, Range, 0)], symbols.Select(s => (s.Name, s.Kind, s.Range, s.Children!.Count)));
        var m = symbols[0].Children![0];
        Assert.Equal(("M", 6, Range, "void"), (m.Name, m.Kind, m.Range, m.Detail));
    }

    /// <summary>
    /// Markup content yields its value, and a MarkedString array is joined with a blank line after
    /// empty entries are dropped. A plain string is used as is, and null gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"contents":{"kind":"markdown","value":"**x**"}}""", "**x**")]
    [InlineData("""{"contents":["a",{"language":"cs","value":"b"},""]}""", "a\n\nb")]
    [InlineData("""{"contents":"s"}""", "s")]
    [InlineData("null", null)]
    public async Task Hover_markup_to_text(string result, string? text)
    {
        await using var peer = new LspPeer();
        Assert.Equal(text, (await peer.RunAsync(c => c.HoverAsync(Path, new(0, 0)), "textDocument/hover", result)).Result);
    }

    /// <summary>
    /// A numeric error code is kept and a string code becomes 0; the error message becomes the
    /// exception message.
    /// </summary>
    [Theory]
    [InlineData("-32601", -32601)]
    [InlineData("\"E1\"", 0)]
    public async Task Error_reply_throws_JsonRpcException(string code, int expected)
    {
        await using var peer = new LspPeer();
        var task = peer.Client.HoverAsync(Path, new(0, 0));
        var id = (await peer.ReadAsync())["id"]!.ToJsonString();
        await peer.SendAsync($$"""{"jsonrpc":"2.0","id":{{id}},"error":{"code":{{code}},"message":"unbekannt"} }""");
        var ex = await Assert.ThrowsAsync<JsonRpcException>(() => task.WaitAsync(LspPeer.Timeout));
        Assert.Equal((expected, "unbekannt"), (ex.Code, ex.Message));
    }

    /// <summary>
    /// An exception thrown by an event handler must not stop the reader loop, so the following
    /// hover reply still arrives.
    /// </summary>
    [Fact]
    public async Task Throwing_subscriber_skips_the_message_and_keeps_reading()
    {
        await using var peer = new LspPeer();
        peer.Client.DiagnosticsPublished += (_, _) => throw new InvalidOperationException();
        await peer.SendAsync("""{"jsonrpc":"2.0","method":"textDocument/publishDiagnostics","params":{"uri":"file:///tmp/a.cs","diagnostics":[]}}""");
        Assert.Equal("s", (await peer.RunAsync(c => c.HoverAsync(Path, new(0, 0)), "textDocument/hover", """{"contents":"s"}""")).Result);
    }

    /// <summary>
    /// Cancelling faults the pending call and sends $/cancelRequest with the same id. The late
    /// reply for that id is ignored rather than handed to the next request.
    /// </summary>
    [Fact]
    public async Task Cancellation_sends_cancelRequest_and_drops_late_reply()
    {
        await using var peer = new LspPeer();
        using var cts = new CancellationTokenSource();
        var task = peer.Client.HoverAsync(Path, new(0, 0), cts.Token);
        var id = (await peer.ReadAsync())["id"]!.ToJsonString();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task.WaitAsync(LspPeer.Timeout));
        var cancel = await peer.ReadAsync();
        Assert.Equal(("$/cancelRequest", id), ((string?)cancel["method"], cancel["params"]!["id"]!.ToJsonString()));
        await peer.SendAsync($$"""{"jsonrpc":"2.0","id":{{id}},"result":{"contents":"spät"} }""");
        Assert.Equal("neu", (await peer.RunAsync(c => c.HoverAsync(Path, new(0, 0)), "textDocument/hover", """{"contents":"neu"}""")).Result);
    }

    /// <summary>
    /// Positions are (line, character) over lines split at \r\n, \r and \n, and each break keeps
    /// its original form. The edits arrive unsorted and are applied back to front, so earlier
    /// offsets stay valid. (2,1)-(2,0) ends before it starts and only inserts at (2,1); (4,9)-(9,0)
    /// lies past the end, so ! is appended after gh.
    /// </summary>
    [Fact]
    public void ApplyEdits_back_to_front_on_all_line_breaks()
    {
        LspTextEdit Edit(int l1, int c1, int l2, int c2, string text) => new(new(new(l1, c1), new(l2, c2)), text);
        var edits = new[]
        {
            Edit(0, 1, 0, 2, "X"), Edit(1, 0, 1, 0, "Y"), Edit(2, 1, 2, 0, "<"), Edit(3, 0, 3, 1, "Z"),
            Edit(0, 0, 0, 0, "^"), Edit(4, 9, 9, 0, "!"),
        };
        Assert.Equal("^aX\r\nYcd\re<f\nZh!", LspClient.ApplyEdits("ab\r\ncd\ref\ngh", edits));
    }
}
