using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using FenneVel.Diagnostics;

namespace FenneVel.Control;

public sealed class ControlServer : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly ConcurrentDictionary<long, Session> sessions = [];
    private readonly Func<string, JsonElement, CancellationToken, Task<object>> execute;
    private readonly ConcurrentQueue<object> recent = new();
    private readonly string pipe;
    private long nextSession;
    private long sequence;

    public string? LastConnectionError { get; private set; }

    /// <summary>
    /// Only sessions that finished the initialize handshake and are still open count.
    /// </summary>
    public int Connections
        => sessions.Values.Count(s => s.Initialized && !s.Closed);

    public ControlServer(
        Func<string, JsonElement, CancellationToken, Task<object>> execute,
        string? pipeName = null)
    {
        this.execute = execute;
        pipe = pipeName ?? ControlTools.PipeName;
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        while (!lifetime.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                try
                {
                    // At most 16 instances may exist. Creating another throws IOException, which
                    // the handler below turns into a 100 ms retry. CurrentUserOnly limits clients
                    // to the same user account.
                    stream = new(
                        pipe,
                        PipeDirection.InOut,
                        16,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await stream.WaitForConnectionAsync(lifetime.Token);

                    // 会话对象接管 Stream 的生命周期，避免重复释放管道。
                    long id = Interlocked.Increment(ref nextSession);
                    Session session = new(this, stream, lifetime.Token);
                    // The local is cleared so the finally below disposes only a stream that no
                    // session took over.
                    stream = null;
                    sessions[id] = session;
                    _ = RunSession(id, session);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException)
                {
                    // During shutdown the delay is skipped or its cancellation suppressed, and the
                    // loop condition then exits.
                    if (!lifetime.IsCancellationRequested)
                        await Task.Delay(100, lifetime.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
            finally
            {
                stream?.Dispose();
            }
        }
    }

    private async Task RunSession(long id, Session session)
    {
        try
        {
            await session.Run();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            LastConnectionError = exception.GetType().Name + ": " + exception.Message;
        }
        finally
        {
            // The session is removed before disposing so Publish and Connections stop seeing it.
            sessions.TryRemove(id, out _);
            session.Dispose();
        }
    }

    public void Publish(string kind, object detail)
    {
        var interaction = new
        {
            id = Interlocked.Increment(ref sequence),
            timestamp_utc = DateTimeOffset.UtcNow,
            kind,
            detail,
        };
        recent.Enqueue(interaction);
        // This keeps roughly the 128 newest entries, dropping the oldest first.
        while (recent.Count > 128 && recent.TryDequeue(out _))
        {
            // 滚动历史，限制内存使用。
        }

        foreach (Session session in sessions.Values)
        {
            session.Publish(interaction);
        }
    }

    public void Dispose()
    {
        if (lifetime.IsCancellationRequested)
        {
            return;
        }

        lifetime.Cancel();
        foreach (Session session in sessions.Values)
        {
            session.Dispose();
        }
    }

    private sealed class Session : IDisposable
    {
        private readonly Stream stream;
        private readonly ControlServer owner;
        private readonly Channel<string> output = Channel.CreateBounded<string>(new BoundedChannelOptions(128)
        {
            SingleReader = true,
        });
        private readonly CancellationTokenSource stop;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> requests = new();
        private int disposed;
        /// <summary>
        /// This field is volatile because Publish reads it from threads other than the session
        /// reader.
        /// </summary>
        public volatile bool Initialized;
        private bool negotiated, subscribed;
        private int logLevel = 1; // RFC 5424 info，默认不向 MCP 客户端暴露调试记录。

        public bool Closed => stop.IsCancellationRequested;

        public Session(ControlServer owner, Stream stream, CancellationToken token)
        {
            this.owner = owner;
            this.stream = stream;
            stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        private void Send(object value)
        {
            // The channel holds 128 serialized messages. When it is full or already completed,
            // TryWrite fails and the whole session is torn down instead of blocking the publisher.
            if (!output.Writer.TryWrite(JsonSerializer.Serialize(value))) Dispose();
        }

        private void Result(JsonElement id, object value)
            => Send(new { jsonrpc = "2.0", id, result = value });

        private void Error(JsonElement? id, int code, string message)
            => Send(new { jsonrpc = "2.0", id, error = new { code, message } });

        public void Publish(object message)
        {
            if (!Initialized || Closed) return;
            // Levels index the setLevel list, so interactions are logged only at debug (0) or info
            // (1). Setting notice (2) or higher silences them, while update notices still follow
            // the subscription.
            if (logLevel <= 1)
            {
                Send(new
                {
                    jsonrpc = "2.0",
                    method = "notifications/message",
                    @params = new { level = "info", logger = "fennevel.interaction", data = message },
                });
            }
            if (subscribed)
            {
                Send(new
                {
                    jsonrpc = "2.0",
                    method = "notifications/resources/updated",
                    @params = new { uri = "fennevel://interactions" },
                });
            }
        }

        public async Task Run()
        {
            Task writer = Write();

            using StreamReader reader = new(
                stream, new UTF8Encoding(false, throwOnInvalidBytes: true),
                detectEncodingFromByteOrderMarks: false, bufferSize: 4096,
                leaveOpen: true);
            char[] character = new char[1];
            try
            {
                while (!Closed)
                {
                    StringBuilder line = new();
                    while (true)
                    {
                        // Reading one char at a time lets the size cap apply before a newline
                        // arrives; the reader still buffers 4096 bytes underneath. End of stream
                        // ends the session.
                        if (await reader.ReadAsync(character.AsMemory(), stop.Token) == 0) return;
                        char value = character[0];
                        // A trailing '\r' stays in the line. JSON treats it as whitespace, so CRLF
                        // framing still parses.
                        if (value == '\n') break;
                        // A request is capped at 1,048,576 chars. The IOException leaves Run and
                        // is recorded by RunSession as the connection error.
                        if (line.Length >= 1024 * 1024) throw new IOException("MCP 请求过大。");
                        line.Append(value);
                    }
                    if (line.Length == 0) continue;
                    JsonElement request;
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(line.ToString());
                        // The element is cloned because the document is disposed when this block
                        // ends.
                        request = document.RootElement.Clone();
                    }
                    catch (JsonException)
                    {
                        Error(null, -32700, "Invalid JSON");
                        continue;
                    }
                    try
                    {
                        await Handle(request);
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or FormatException)
                    {
                        // This is raised, for example, when params is not an object or a field is
                        // not a string.
                        Error(request.TryGetProperty("id", out JsonElement id) ? id : null,
                            -32602, "Invalid params");
                    }
                }
            }
            finally
            {
                Dispose();
                // Dispose has completed the channel and cancelled stop, which ends Write. Its
                // failures are suppressed so they do not replace the reader's exception.
                await writer.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                // Both loops are done with stop; disposing it releases its registration on the
                // server's lifetime token.
                stop.Dispose();
            }
        }

        private async Task Write()
        {
            using StreamWriter writer = new(stream, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                AutoFlush = true,
            };
            try
            {
                await foreach (string message in output.Reader.ReadAllAsync(stop.Token))
                {
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    // A client that stops reading for 10 seconds on one message ends the session.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await writer.WriteLineAsync(message.AsMemory(), timeout.Token);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Errors after Closed come from teardown itself and are not recorded.
                if (!Closed) owner.LastConnectionError = exception.GetType().Name + ": " + exception.Message;
            }
            finally
            {
                Dispose();
            }
        }

        private Task Handle(JsonElement request)
        {
            // Batches and other non-object messages are refused with a null id.
            if (request.ValueKind != JsonValueKind.Object) { Error(null, -32600, "Invalid Request"); return Task.CompletedTask; }
            if (!request.TryGetProperty("method", out JsonElement methodElement))
                return Task.CompletedTask; // 响应消息不需要回复。
            if (methodElement.ValueKind != JsonValueKind.String)
                { Error(null, -32600, "Invalid Request"); return Task.CompletedTask; }
            string method = methodElement.GetString()!;
            bool hasId = request.TryGetProperty("id", out JsonElement id);
            JsonElement parameters = request.TryGetProperty("params", out JsonElement value)
                ? value : JsonSerializer.SerializeToElement(new { });

            if (!hasId)
            {
                // notifications/initialized counts only after an initialize request; notifications
                // never get a reply.
                if (method == "notifications/initialized" && negotiated) Initialized = true;
                if (method == "notifications/cancelled"
                    && parameters.TryGetProperty("requestId", out JsonElement rid)
                    && requests.TryGetValue(rid.ToString(), out CancellationTokenSource? cts))
                {
                    // The source may already be disposed if the call finished between the lookup
                    // and Cancel.
                    try { cts.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
                return Task.CompletedTask;
            }

            if (method == "initialize")
            {
                if (negotiated) { Error(id, -32600, "已完成初始化协商。"); return Task.CompletedTask; }
                negotiated = true;
                // Only 2025-03-26 is echoed back. Any other or missing version gets 2025-11-25.
                string requested = parameters.TryGetProperty("protocolVersion", out JsonElement v)
                    && v.GetString() == "2025-03-26" ? "2025-03-26" : "2025-11-25";
                Result(id, new
                {
                    protocolVersion = requested,
                    capabilities = new
                    {
                        logging = new { },
                        resources = new { subscribe = true, listChanged = false },
                        tools = new { listChanged = false },
                    },
                    serverInfo = new
                    {
                        name = "FenneVel",
                        version = typeof(ControlServer).Assembly.GetName().Version!.ToString(3),
                    },
                    instructions = "蓝色大肥鱼内部控制工具。使用big-blue-fish技能；完整指南可调用get_operation_guide。让鱼鱼说话使用say或say_next，普通Agent文字不会进入气泡。先读get_settings和工具schema，动作名称取自list_actions。预约唤醒由鱼鱼计时执行。修改设置不会打开或激活设置窗口。提线木偶模式在连接中断后保持。工具成功表示提交操作，不表示主人已读或动画完成。",
                });
                return Task.CompletedTask;
            }
            // ping is answered before initialization; every method below requires it.
            if (method == "ping") { Result(id, new { }); return Task.CompletedTask; }
            if (!Initialized)
                { Error(id, -32002, "MCP 尚未初始化。"); return Task.CompletedTask; }

            switch (method)
            {
                case "tools/list":
                    Result(id, new { tools = ControlTools.Definitions });
                    break;
                case "resources/list":
                    Result(id, new
                    {
                        resources = new[]
                        {
                            new
                            {
                                uri = "fennevel://interactions",
                                name = "用户交互与输入",
                                mimeType = "application/json",
                            },
                        },
                    });
                    break;
                case "resources/read":
                    if (!parameters.TryGetProperty("uri", out JsonElement uri)
                        || uri.GetString() != "fennevel://interactions")
                    {
                        Error(id, -32602, "未知资源。"); break;
                    }
                    Result(id, new
                    {
                        contents = new[]
                        {
                            new
                            {
                                uri = "fennevel://interactions",
                                mimeType = "application/json",
                                text = JsonSerializer.Serialize(owner.recent.ToArray()),
                            },
                        },
                    });
                    break;
                case "resources/subscribe":
                case "resources/unsubscribe":
                    if (!parameters.TryGetProperty("uri", out JsonElement subscriptionUri)
                        || subscriptionUri.GetString() != "fennevel://interactions")
                    {
                        Error(id, -32602, "未知资源。"); break;
                    }
                    // The name "resources/unsubscribe" ends in "unsubscribe", not "/subscribe", so
                    // this ordinal suffix test yields true only for resources/subscribe.
                    subscribed = method.EndsWith("/subscribe", StringComparison.Ordinal);
                    Result(id, new { });
                    break;
                case "logging/setLevel":
                    string[] levels = ["debug", "info", "notice", "warning", "error", "critical", "alert", "emergency"];
                    int level = parameters.TryGetProperty("level", out JsonElement l)
                        ? Array.IndexOf(levels, l.GetString()) : -1;
                    if (level < 0) { Error(id, -32602, "未知日志级别。"); break; }
                    logLevel = level;
                    Result(id, new { });
                    break;
                case "tools/call":
                    // The call runs detached so the reader keeps consuming lines, which lets a
                    // later notifications/cancelled reach it. Failures inside Call become tool
                    // results, never the Invalid params reply from Run.
                    _ = Call(id.Clone(), parameters.Clone());
                    break;
                default:
                    Error(id, -32601, "Method not found");
                    break;
            }
            return Task.CompletedTask;
        }

        private async Task Call(JsonElement id, JsonElement args)
        {
            using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // A second call with an id still in flight is refused. The id becomes free again once
            // the finally below removes it.
            if (!requests.TryAdd(id.ToString(), cancel))
            { Error(id, -32600, "重复的请求编号。"); return; }
            try
            {
                string name = args.GetProperty("name").GetString()!;
                // Each definition is serialized to read its name. An unknown name becomes a tool
                // error result, not a JSON-RPC error.
                if (!ControlTools.Definitions.Any(t =>
                    JsonSerializer.SerializeToElement(t).GetProperty("name").GetString() == name))
                    throw new ArgumentException("未知工具。");

                JsonElement arguments = args.TryGetProperty("arguments", out JsonElement a)
                    ? a : JsonSerializer.SerializeToElement(new { });
                DiagnosticLog.Write(DiagnosticEvent.ControlToolCall, tool: name, status: "start");
                object result = await owner.execute(name, arguments, cancel.Token);
                bool isError = result is JsonElement element
                    ? element.TryGetProperty("isError", out JsonElement e) && e.ValueKind == JsonValueKind.True
                    : result.GetType().GetProperty("isError")?.GetValue(result) is bool value && value;
                DiagnosticLog.Write(DiagnosticEvent.ControlToolCall, tool: name, status: isError ? "failed" : "success");
                Result(id, result);
            }
            catch (OperationCanceledException)
            {
                DiagnosticLog.Write(DiagnosticEvent.ControlToolCall, status: "cancelled");
                // Cancellation, whether from the client or from session shutdown, is reported as a
                // tool error result.
                Result(id, ControlTools.Error("操作已取消。"));
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write(DiagnosticEvent.ControlToolCall, exception: exception);
                Result(id, ControlTools.Error(exception.Message));
            }
            finally
            {
                requests.TryRemove(id.ToString(), out _);
            }
        }

        public void Dispose()
        {
            // The body runs once even though the reader, writer, Send, RunSession and the server
            // all call it.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stop.Cancel();
            output.Writer.TryComplete();
            // 释放前先停止挂起请求。
            foreach (CancellationTokenSource request in requests.Values)
            {
                try { request.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            // Closing the stream last unblocks any pending pipe read or write.
            stream.Dispose();
        }
    }
}
