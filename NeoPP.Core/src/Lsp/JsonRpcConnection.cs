/*
 * Carries JSON-RPC messages over two byte streams, each message framed by a Content-Length header.
 * RequestAsync and NotifyAsync serialize through WriteAsync, whose lock keeps concurrent messages
 * whole. Start runs ReadLoopAsync, which reads a header, then the body, and hands each parsed
 * object to Dispatch. Dispatch completes a caller's waiting task through the shared _pending table
 * keyed by id, answers server requests via RequestHandler, and raises Notification for the rest.
 * When the loop ends, every request still pending fails and Closed fires; Start must be called
 * before any response can arrive.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NeoPP.Core.Lsp;

/// <summary>Fehlerantwort eines Language-Servers zu einer Anfrage.</summary>
public sealed class JsonRpcException(int code, string message) : Exception(message)
{
    /// <summary>
    /// Holds the code from the error object, or 0 when the response carries no integer code.
    /// </summary>
    public int Code { get; } = code;
}

/// <summary>
/// JSON-RPC 2.0 über die LSP-Framing-Regel (Content-Length-Header + CRLF + Body) auf einem Stream-Paar.
/// Unterstützt Anfragen in beide Richtungen, Benachrichtigungen und eingehende Anfragen.
/// </summary>
public sealed class JsonRpcConnection : IAsyncDisposable
{
    private readonly Stream _input;
    private readonly Stream _output;
    /// <summary>
    /// Lets only one writer at a time put a header and body on the output, so two messages never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Maps each outgoing request id to the task its caller awaits; an entry is removed by its
    /// response, by cancellation, by a failed write, or in bulk when the reader ends.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonNode?>> _pending = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; its token stops the header and body reads of the loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Incremented before use, so the first request id is 1.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Set by Start; DisposeAsync waits on it.
    /// </summary>
    private Task? _reader;

    public JsonRpcConnection(Stream fromServer, Stream toServer)
    {
        _input = fromServer;
        _output = toServer;
    }

    /// <summary>
    /// Raised on the reader task for messages with a method and no id, with a detached copy of
    /// params.
    /// </summary>
    public event Action<string, JsonNode?>? Notification;

    /// <summary>Wird für eingehende Anfragen des Servers aufgerufen (Rückgabewert = Ergebnis).</summary>
    public Func<string, JsonNode?, JsonNode?>? RequestHandler { get; set; }

    /// <summary>
    /// Raised when the read loop ends: null for end of stream or cancellation, otherwise the
    /// IOException or ObjectDisposedException that stopped it.
    /// </summary>
    public event Action<Exception?>? Closed;

    /// <summary>Startet die Leseschleife.</summary>
    public void Start() => _reader = Task.Run(ReadLoopAsync);

    /// <summary>Sendet eine Anfrage und liefert die Antwort.</summary>
    public async Task<JsonNode?> RequestAsync(string method, JsonNode? parameters, CancellationToken ct = default)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the reader task, so code that runs after awaiting the response
        // cannot stall the read loop.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a response that arrives right after the write still finds
        // its entry.
        _pending[id] = tcs;
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters is not null) message["params"] = parameters;
        // A failed or cancelled write takes its entry out again.
        try { await WriteAsync(message, ct).ConfigureAwait(false); }
        catch { _pending.TryRemove(id, out _); throw; }

        // If ct is already cancelled, Register runs the callback at once. Only the side that
        // removes the entry acts, so a response and a cancellation never both complete the task,
        // and only a request still open sends $/cancelRequest, which is not awaited.
        using var registration = ct.Register(() =>
        {
            if (_pending.TryRemove(id, out var pending))
            {
                pending.TrySetCanceled(ct);
                _ = NotifyAsync("$/cancelRequest",
                    new JsonObject { ["id"] = id });
            }
        });
        // Completes with the cloned result, a JsonRpcException for an error response, a
        // cancellation, or an IOException when the connection closes.
        return await tcs.Task.ConfigureAwait(false);
    }

    public Task NotifyAsync(string method, JsonNode? parameters, CancellationToken ct = default)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (parameters is not null) message["params"] = parameters;
        return WriteAsync(message, ct);
    }

    private async Task WriteAsync(JsonNode message, CancellationToken ct)
    {
        // Serialized before taking the lock so the lock covers only the I/O; the header counts
        // UTF-8 bytes, not characters, so one "ä" in the body adds 2.
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        // ct can cancel the wait for the lock as well as the writes.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _output.WriteAsync(header, ct).ConfigureAwait(false);
            await _output.WriteAsync(body, ct).ConfigureAwait(false);
            await _output.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed write does not block later writers.
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        Exception? error = null;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var length = await ReadHeaderAsync().ConfigureAwait(false);
                // -1 means the stream ended, which ends the loop without an error.
                if (length < 0) break;
                var body = new byte[length];
                // If the stream ends inside a body, ReadExactlyAsync throws EndOfStreamException,
                // an IOException, which Closed then reports.
                await _input.ReadExactlyAsync(body, _cts.Token).ConfigureAwait(false);
                JsonNode? node;
                try
                {
                    node = JsonNode.Parse(body);
                }
                catch (JsonException)
                {
                    // Malformed JSON is dropped and reading goes on with the next header.
                    continue;
                }
                // A message that can't be dispatched, or whose subscriber throws, is skipped the
                // same way, so one bad message does not end the loop.
                if (node is JsonObject message)
                    try { Dispatch(message); } catch { }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Cancellation comes from DisposeAsync and counts as a normal close.
            error = ex is OperationCanceledException ? null : ex;
        }
        // No more responses can come, so every waiting request fails instead of hanging; the table
        // is cleared afterwards.
        foreach (var pending in _pending.Values)
            pending.TrySetException(new IOException("Language-Server wurde beendet."));
        _pending.Clear();
        Closed?.Invoke(error);
    }

    /// <summary>Liest die Header bis zur Leerzeile und liefert Content-Length (-1 bei EOF).</summary>
    private async Task<int> ReadHeaderAsync()
    {
        // Reads one byte at a time so no byte of the following body is consumed; a line ends at
        // LF, with a trailing CR trimmed. Example: "Content-Length: 52\r\n\r\n" sets length to 52
        // on the first line and returns it at the blank one.
        var line = new StringBuilder();
        var length = -1;
        var one = new byte[1];
        while (true)
        {
            // End of stream returns -1, even part way through a header block.
            if (await _input.ReadAsync(one, _cts.Token).ConfigureAwait(false) == 0) return -1;
            var ch = (char)one[0];
            if (ch == '\n')
            {
                var text = line.ToString().TrimEnd('\r');
                line.Clear();
                if (text.Length == 0)
                {
                    if (length >= 0) return length;
                    // A blank line before any Content-Length is skipped rather than ending the
                    // header.
                    continue;
                }
                var colon = text.IndexOf(':');
                // Lines with nothing before the colon are ignored, and so is every header other
                // than Content-Length.
                if (colon <= 0) continue;
                // Header names match case-insensitively; a value that does not parse leaves length
                // at 0, because TryParse writes 0 on failure.
                if (text[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(text[(colon + 1)..].Trim(), out length);
            }
            else
            {
                line.Append(ch);
            }
        }
    }

    private void Dispatch(JsonObject msg)
    {
        // An id without a method marks a response, a method with an id a request from the server,
        // and a method alone a notification; anything else is ignored.
        var hasMethod = msg.TryGetPropertyValue("method", out var methodNode) && methodNode is not null;
        var hasId = msg.TryGetPropertyValue("id", out var idNode) && idNode is not null;

        if (!hasMethod && hasId)
        {
            // Ids that are not integers or no longer pending, such as a late answer to a cancelled
            // request, are dropped.
            if (!long.TryParse(idNode!.ToString(), out var id) || !_pending.TryRemove(id, out var tcs)) return;
            // An error object takes precedence over any result; a result is deep-cloned so the
            // caller gets a parentless node it can attach to another JsonObject.
            if (msg["error"] is JsonObject error)
                tcs.TrySetException(new JsonRpcException(error["code"] is JsonValue code && code.TryGetValue(out int c) ? c : 0,
                    error["message"]?.ToString() ?? "Fehler"));
            else
                tcs.TrySetResult(msg["result"]?.DeepClone());
            return;
        }

        if (!hasMethod) return;
        var method = methodNode!.GetValue<string>();
        // Cloned for the same reason, detaching params from the parsed message.
        var parameters = msg["params"]?.DeepClone();

        if (hasId)
        {
            // Eingehende Anfrage des Servers.
            JsonNode? result = null;
            JsonObject? error = null;
            try
            {
                // With no handler set, the reply carries a null result.
                result = RequestHandler?.Invoke(method, parameters);
            }
            catch (Exception ex)
            {
                // -32603 is the JSON-RPC internal-error code; the handler's exception message goes
                // back to the server.
                error = new JsonObject { ["code"] = -32603, ["message"] = ex.Message };
            }
            // The id is copied as received, string or number, so the server can match the reply.
            var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = idNode!.DeepClone() };
            if (error is not null) response["error"] = error;
            else response["result"] = result;
            // Not awaited, so Dispatch returns to the read loop at once; a failed write is not
            // observed here.
            _ = WriteAsync(response, CancellationToken.None);
            return;
        }

        Notification?.Invoke(method, parameters);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the read loop, then waits at most a second for it, ignoring its failure or the
        // timeout. The streams are left open for their owner.
        _cts.Cancel();
        if (_reader is not null)
        {
            try { await _reader.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch { /* best effort */ }
        }
        _cts.Dispose();
    }
}
