// Stand-in for Microsoft Edge WebView2: the work is handed to Debian's headless chromium.
// This file holds the DevTools protocol (CDP) connection: one websocket to the browser on
// 127.0.0.1, commands with ids, flattened sessions, events handed on to the caller.
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class CdpConnection
    {
        private readonly ClientWebSocket _socket = new();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private int _nextId;
        private volatile bool _closing;
        private static readonly bool Trace = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_TRACE") == "1";

        /// <summary>Raised on the receive thread with method, session id (null for the browser) and params.</summary>
        public event Action<string, string?, JsonElement>? EventReceived;

        /// <summary>Raised once when the socket ends without <see cref="Close"/> having been called.</summary>
        public event Action? ClosedUnexpectedly;

        public static async Task<CdpConnection> ConnectAsync(Uri uri)
        {
            var connection = new CdpConnection();
            connection._socket.Options.KeepAliveInterval = TimeSpan.Zero;
            await connection._socket.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
            var thread = new Thread(connection.ReceiveLoop) { IsBackground = true, Name = "CDP receive" };
            thread.Start();
            return connection;
        }

        public Task<JsonElement> SendAsync(string method, object? parameters = null, string? sessionId = null)
        {
            var id = Interlocked.Increment(ref _nextId);
            var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = completion;
            var message = new Dictionary<string, object?> { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new { } };
            if (sessionId != null)
                message["sessionId"] = sessionId;
            _ = SendRawAsync(id, JsonSerializer.SerializeToUtf8Bytes(message));
            return completion.Task;
        }

        private async Task SendRawAsync(int id, byte[] bytes)
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_closing || _socket.State != WebSocketState.Open)
                    throw new InvalidOperationException("Die Verbindung zu chromium ist geschlossen.");
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                if (_pending.TryRemove(id, out var completion))
                    completion.TrySetException(exception as InvalidOperationException ?? new InvalidOperationException(exception.Message, exception));
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    Dispatch(text);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var completion))
                    completion.TrySetException(new InvalidOperationException("Die Verbindung zu chromium wurde beendet."));
            }
            if (!_closing)
                ClosedUnexpectedly?.Invoke();
        }

        private void Dispatch(string text)
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.TryGetProperty("id", out var idElement))
            {
                if (!_pending.TryRemove(idElement.GetInt32(), out var completion))
                    return;
                if (root.TryGetProperty("error", out var error))
                    completion.TrySetException(new InvalidOperationException(error.TryGetProperty("message", out var m) ? m.GetString() ?? "CDP-Fehler" : error.GetRawText()));
                else
                    completion.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
                return;
            }
            if (!root.TryGetProperty("method", out var method))
                return;
            var sessionId = root.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
            var parameters = root.TryGetProperty("params", out var p) ? p.Clone() : default;
            if (Trace && method.GetString() != "Page.screencastFrame")
                Console.Error.WriteLine("CDP " + sessionId + " " + (text.Length > 600 ? text.Substring(0, 600) : text));
            try
            {
                EventReceived?.Invoke(method.GetString()!, sessionId, parameters);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("WebView2 stand-in: " + exception);
            }
        }

        public void Close()
        {
            _closing = true;
            try
            {
                _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch
            {
            }
            _socket.Abort();
        }
    }

    internal static class Json
    {
        /// <summary>Lets a command run without waiting for it; a failure is only logged.</summary>
        public static void Forget(this Task task, string what) =>
            task.ContinueWith(t => Console.Error.WriteLine("WebView2 stand-in: " + what + ": " + t.Exception?.InnerException?.Message),
                TaskContinuationOptions.OnlyOnFaulted);

        public static string Str(this JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

        public static JsonElement Get(this JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
    }
}
