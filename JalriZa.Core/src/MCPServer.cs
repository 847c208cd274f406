/*
 * Runs a line-based JSON-RPC endpoint for MCP: each incoming message goes to Receive, and each
 * response line goes out through the emit callback. Receive and the completion of tool calls take
 * the same one-slot semaphore, so the handshake flags, the active call and closing only change
 * under that lock. A request is accepted in the newer form, which carries the protocol version and
 * client capabilities in params._meta, or in the older form after initialize followed by the
 * initialized notification. Only one tools/call runs at a time. Its path is authorized by
 * MCPInputScope, run through the execute delegate, authorized again and filtered by
 * MCPToolPolicy.Sanitize before the reply is sent.
 */
using System.Text;
using System.Text.Json;
namespace JalriZa.Core;
/// <summary>2026-07-28 與 2025-11-25 的本機 JSON-RPC 介面；2024/2025 舊路徑有初始化記錄。</summary>
public sealed class MCPServer
{
    public const string Modern = "2026-07-28", Legacy = "2025-11-25";
    const string Instructions = "文件只在本機處理。先辨識並由使用者檢查，再取得匿名副本；保留代號原樣。不得讀取原文、私人紀錄或還原結果。工具範圍由使用者啟動設定決定。";
    readonly MCPInputScope scope;
    readonly string version;
    readonly Func<string[], CancellationToken, Task<string>> execute;
    readonly Action<string> emit;
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// legacyStarted is set by a successful initialize and legacyReady by the initialized
    /// notification that follows; closing suppresses all further output.
    /// </summary>
    bool legacyStarted, legacyReady, closing;
    /// <summary>
    /// The one tool call in progress, or null; a second call while this is set gets a busy failure
    /// result rather than waiting.
    /// </summary>
    Active? active;
    public MCPServer(MCPInputScope scope, string version, Func<string[], CancellationToken, Task<string>> execute, Action<string> emit)
        { this.scope = scope; this.version = version; this.execute = execute; this.emit = emit; }
    object Info => new { name = "JalriZa", version };
    void Send(object value)
    {
        // After Close, every response is dropped, including a tool result that arrives late.
        if (!closing)
            emit(Json.Encode(value) + "\n");
    }
    void Error(object? id, int code, string message, object? data = null) => Send(new
    {
        jsonrpc = "2.0", id, error = data is null ? new { code, message } as object : new { code, message, data }
    });
    /// <summary>
    /// Newer-form replies gain resultType "complete" and the server info under _meta, written into
    /// the caller's dictionary; older-form replies go out unchanged.
    /// </summary>
    void Result(object? id, Dictionary<string, object?> value, bool modern)
    {
        if (modern) { value["resultType"] = "complete"; value["_meta"] = new Dictionary<string, object?> { ["io.modelcontextprotocol/serverInfo"] = Info }; }
        Send(new { jsonrpc = "2.0", id, result = value });
    }
    static bool Property(JsonElement value, string name, out JsonElement result)
    {
        // A default JsonElement has ValueKind Undefined. A missing property therefore leaves
        // result Undefined, and lookups on an Undefined params simply return false.
        result = default;
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out result);
    }
    static string? Text(JsonElement value, string name) => Property(value, name, out var resultValue) &&
        resultValue.ValueKind == JsonValueKind.String ? resultValue.GetString() : null;
    /// <summary>
    /// Builds a comparison key that keeps the string "1" ("s:1") distinct from the number 1
    /// ("n:1"). Strings over 256 UTF-8 bytes, non-whole numbers and magnitudes above 2^53−1 give
    /// null; for example, 3.0 maps to "n:3" and 3.5 to null.
    /// </summary>
    static string? Key(JsonElement id)
    {
        if (id.ValueKind == JsonValueKind.String && Encoding.UTF8.GetByteCount(id.GetString()!) <= 256) return "s:" + id.GetString();
        return id.ValueKind == JsonValueKind.Number && id.TryGetDouble(out var number) && double.IsFinite(number) &&
            Math.Truncate(number) == number && Math.Abs(number) <= 9_007_199_254_740_991 ? "n:" + ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }
    public async Task Receive(string text)
    {
        // The lock is held for the whole message, so two messages never read and change the
        // handshake state or active at the same time.
        await gate.WaitAsync();
        try
        {
        if (closing) return;
        // Oversized or unparsable input gets an error with a null id, because no id could be read
        // yet.
        if (Encoding.UTF8.GetByteCount(text) > 65536) { Error(null, -32600, "Request too large"); return; }
        JsonDocument document;
        try { document = JsonDocument.Parse(text); } catch (JsonException) { Error(null, -32700, "Invalid JSON"); return; }
        using (document)
        {
            var root = document.RootElement;
            var method = Text(root, "method");
            if (Text(root, "jsonrpc") != "2.0" || method is null) { Error(null, -32600, "Invalid request"); return; }
            Property(root, "params", out var ps);
            // A message without an id is a notification and is never answered, even when it is
            // malformed or unrecognized.
            if (!Property(root, "id", out var raw))
            {
                if (method == "notifications/initialized" && legacyStarted) legacyReady = true;
                // Cancellation only reaches the running call, and only when requestId maps to the
                // same key; a stale or unknown id is ignored.
                if (method == "notifications/cancelled" && Property(ps, "requestId", out var cancelId) && active is { } notified && Key(cancelId) == notified.Key) notified.Cancel.Cancel();
                // 未成功完成的 MCP 通知一律沒有回應。
                return;
            }
            var requestKey = Key(raw);
            if (requestKey is null) { Error(null, -32600, "Invalid request ID"); return; }
            // Clone keeps the id valid after document is disposed, which the tool-call task needs
            // because it replies after Receive has returned.
            var id = raw.Clone();
            // params may be absent or an object; an array or a scalar is refused.
            if (ps.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object)) { Error(id, -32602, "Invalid params"); return; }
            if (method == "initialize")
            {
                // initialize succeeds only once and not while a call is running. It needs a string
                // protocolVersion, an object capabilities and a clientInfo with string name and
                // version, and the reply always names Legacy.
                if (legacyStarted || active is not null || Text(ps, "protocolVersion") is null ||
                    !Property(ps, "capabilities", out var caps) || caps.ValueKind != JsonValueKind.Object ||
                    !Property(ps, "clientInfo", out var clientInfo) || Text(clientInfo, "name") is null || Text(clientInfo, "version") is null)
                { Error(id, -32602, "Invalid initialization"); return; }
                legacyStarted = true;
                Result(id, new() { ["protocolVersion"] = Legacy, ["serverInfo"] = Info, ["capabilities"] = new { tools = new { } }, ["instructions"] = Instructions }, false);
                return;
            }
            bool modern;
            // Any request carrying a protocol version in _meta is handled in the newer form, even
            // after the older handshake. That version must equal Modern; otherwise the error lists
            // both supported versions.
            if (Property(ps, "_meta", out var meta) && Property(meta, "io.modelcontextprotocol/protocolVersion", out var protocol))
            {
                if (protocol.ValueKind != JsonValueKind.String || !Property(meta, "io.modelcontextprotocol/clientCapabilities", out var clientCaps) || clientCaps.ValueKind != JsonValueKind.Object)
                { Error(id, -32602, "Missing request metadata"); return; }
                if (protocol.GetString() != Modern) { Error(id, -32022, "Unsupported protocol version", new { supported = new[] { Modern, Legacy }, requested = protocol.GetString() }); return; }
                modern = true;
            }
            else
            {
                // Without _meta, the older handshake must be complete, and server/discover is
                // answered only for newer-form requests.
                if (!legacyReady || method == "server/discover") { Error(id, -32602, "Missing request metadata or initialization"); return; }
                modern = false;
            }
            switch (method)
            {
                case "server/discover":
                    Result(id, new() { ["supportedVersions"] = new[] { Modern, Legacy }, ["capabilities"] = new { tools = new { } }, ["instructions"] = Instructions, ["ttlMs"] = 0, ["cacheScope"] = "private" }, modern);
                    break;
                case "ping": Result(id, new(), modern); break;
                case "tools/list":
                    // No pagination is offered, so any cursor, even null, is rejected.
                    if (Property(ps, "cursor", out _)) { Error(id, -32602, "Invalid cursor"); break; }
                    try
                    {
                        // The embedded catalog is read on every request; a missing or malformed
                        // resource becomes an internal error instead of an exception escaping
                        // Receive.
                        var result = new Dictionary<string, object?> { ["tools"] = Tools() };
                        if (modern) { result["ttlMs"] = 0; result["cacheScope"] = "private"; }
                        Result(id, result, modern);
                    }
                    catch { Error(id, -32603, "Tool catalog unavailable"); }
                    break;
                case "tools/call":
                    string[] arguments;
                    MCPToolPolicy.Operation operation;
                    // Name and arguments are validated before the busy check. A bad call gets a
                    // protocol error, while a valid call during another one gets a busy tool
                    // result.
                    try
                    {
                        var name = Text(ps, "name") ?? throw new InvalidDataException();
                        operation = MCPToolPolicy.Parse(name);
                        Property(ps, "arguments", out var toolArguments);
                        arguments = MCPToolPolicy.Arguments(name, toolArguments);
                    }
                    catch { Error(id, -32602, "Unknown tool or invalid arguments"); break; }
                    if (active is not null) { Result(id, Failure("busy", "已有文件工作進行中，請等待完成或先取消。"), modern); break; }
                    var call = new Active(requestKey);
                    active = call;
                    // Runs outside the lock, so Receive keeps handling pings and cancellation
                    // notifications while the tool works.
                    call.Task = Task.Run(async () =>
                    {
                        Dictionary<string, object?>? output = null;
                        try
                        {
                            call.Cancel.Token.ThrowIfCancellationRequested();
                            // The authorized canonical path replaces the client's string, so
                            // execute receives exactly the path that was checked.
                            arguments[1] = scope.Authorize(arguments[1], operation);
                            var payload = await execute(arguments, call.Cancel.Token);
                            call.Cancel.Token.ThrowIfCancellationRequested();
                            // Authorizing again after execution discards the result if the path no
                            // longer passes, for example if it vanished or became a reparse point
                            // meanwhile.
                            scope.Authorize(arguments[1], operation);
                            var safe = await MCPToolPolicy.Sanitize(payload, operation, scope.ShareDirectory, call.Cancel.Token);
                            using var structured = JsonDocument.Parse(safe);
                            output = new() { ["content"] = new[] { new { type = "text", text = safe } }, ["structuredContent"] = structured.RootElement.Clone(), ["isError"] = false };
                        }
                        catch (OperationCanceledException) { call.Cancel.Cancel(); }
                        catch { output = Failure("blocked", "操作未完成，請在 JalriZa 本機介面檢查；不要讀取原文或私有紀錄。"); }
                        // A cancelled call produces no output; any other exception becomes a
                        // generic blocked failure, so no exception text reaches the client.
                        await gate.WaitAsync();
                        try
                        {
                            // active is cleared only if it still refers to this call.
                            if (ReferenceEquals(active, call)) active = null;
                            // A call cancelled by a notification or by Close gets no response at
                            // all.
                            if (!closing && !call.Cancel.IsCancellationRequested && output is not null) Result(id, output, modern);
                        }
                        finally { gate.Release(); call.Cancel.Dispose(); }
                    });
                    break;
                default: Error(id, -32601, "Method not found"); break;
            }
        }
        }
        finally { gate.Release(); }
    }
    public async Task Close()
    {
        await gate.WaitAsync();
        Active? current;
        try { closing = true; current = active; current?.Cancel.Cancel(); }
        finally { gate.Release(); }
        // The wait happens after releasing the lock because the call's task must take that lock to
        // finish; waiting while holding it would never complete.
        if (current is not null) await current.Task;
    }
    /// <summary>
    /// A failure is still an ordinary result with isError true; its text content is the JSON of the
    /// same structured object.
    /// </summary>
    static Dictionary<string, object?> Failure(string status, string message)
    {
        var structured = new { status, containsPersonalData = false, nextAction = "open_gui", message };
        return new()
        {
            ["isError"] = true,
            ["structuredContent"] = structured,
            ["content"] = new[] { new { type = "text", text = Json.Encode(structured) } }
        };
    }
    static object[] Tools()
    {
        // Each catalog entry supplies only a name and a description. The input schema is fixed
        // here to one required string file, which matches what MCPToolPolicy.Arguments accepts.
        using var stream = typeof(MCPServer).Assembly.GetManifestResourceStream("JalriZa.mcp-tools.json") ?? throw new InvalidDataException();
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        return root.EnumerateArray().Select(item => (object)new
        {
            name = item.GetProperty("name").GetString(),
            description = item.GetProperty("description").GetString(),
            inputSchema = new { type = "object", properties = new { file = new { type = "string", description = "允許範圍內的本機絕對路徑；不讀取文件內容來取得路徑。" } }, required = new[] { "file" }, additionalProperties = false }
        }).ToArray();
    }
    /// <summary>
    /// Ties the request key used by cancellation to the token source and to the task that Close
    /// waits for.
    /// </summary>
    sealed class Active
    {
        public string Key { get; }
        public CancellationTokenSource Cancel { get; } = new();
        /// <summary>
        /// Starts as a completed task and is replaced right after the call is registered.
        /// </summary>
        public Task Task { get; set; } = Task.CompletedTask;
        public Active(string key) { Key = key; }
    }
}
