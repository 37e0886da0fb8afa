// Stand-in for Microsoft Edge WebView2: the work is handed to Debian's headless chromium.
// This file is CoreWebView2: one chromium page target with its flattened CDP session, the
// virtual host mapping (Fetch), chrome.webview.postMessage (a binding), downloads and printing.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        private const string BindingName = "__webview2StandInPost";
        private const string WebViewScript =
            "(() => { const post = globalThis." + BindingName + ";" +
            " if (typeof post !== 'function' || (globalThis.chrome && globalThis.chrome.webview)) return;" +
            " const chrome = globalThis.chrome || (globalThis.chrome = {});" +
            " chrome.webview = Object.assign(new EventTarget(), {" +
            " postMessage(message) { post(JSON.stringify(message === undefined ? null : message)); } });" +
            // While the print preview stand-in prints, the afterprint of printing itself is held back.
            " let hold = false; addEventListener('afterprint', e => { if (hold && e.isTrusted) e.stopImmediatePropagation(); }, true);" +
            " Object.defineProperty(globalThis, '__webview2StandInHold', { value: on => { hold = on; } });" +
            " })();";

        private readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Access)> _mappings = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, bool> _sessions = new();
        private readonly ConcurrentDictionary<string, Download> _downloads = new();
        private readonly Action<Action> _post;
        private Task _fetchReady = Task.CompletedTask;
        private bool _closed;

        private CoreWebView2(CoreWebView2Environment environment, Action<Action> post) => (Environment, _post) = (environment, post);

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; internal set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // chromium with DevTools download behaviour does not hold back repeated downloads: nothing to ask
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

        internal string TargetId { get; private set; } = "";
        internal string SessionId { get; private set; } = "";
        private CdpConnection Connection => Environment.Connection;

        /// <summary>Raised on the receive thread with each screencast frame (JPEG bytes).</summary>
        internal event Action<byte[]>? FrameReceived;

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, Action<Action> post, int width, int height)
        {
            if (environment.IsClosed)
                throw new InvalidOperationException("Der Browserprozess ist bereits beendet.");
            var view = new CoreWebView2(environment, post);
            var connection = environment.Connection;
            var created = await connection.SendAsync("Target.createTarget", new { url = "about:blank" }).ConfigureAwait(false);
            view.TargetId = created.Str("targetId");
            var attached = await connection.SendAsync("Target.attachToTarget", new { targetId = view.TargetId, flatten = true }).ConfigureAwait(false);
            view.SessionId = attached.Str("sessionId");
            view._sessions[view.SessionId] = true;
            environment.AddView(view);
            await Task.WhenAll(
                view.Send("Page.enable"),
                view.Send("Inspector.enable"),
                view.Send("Runtime.enable"),
                view.Send("Runtime.addBinding", new { name = BindingName }),
                view.Send("Page.addScriptToEvaluateOnNewDocument", new { source = WebViewScript }),
                view.Send("Runtime.evaluate", new { expression = WebViewScript }),
                view.Send("Emulation.setFocusEmulationEnabled", new { enabled = true }),
                view.Send("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true })).ConfigureAwait(false);
            view.SetViewport(width, height);
            await view.Send("Page.startScreencast", new { format = "jpeg", quality = 85 }).ConfigureAwait(false);
            return view;
        }

        internal Task<JsonElement> Send(string method, object? parameters = null, string? sessionId = null) =>
            Connection.SendAsync(method, parameters, sessionId ?? SessionId);

        /// <summary>Sends a command whose answer nobody waits for (input, viewport); failures are only logged.</summary>
        internal void Post(string method, object parameters)
        {
            if (!_closed && !Environment.IsClosed)
                Send(method, parameters).Forget(method);
        }

        internal void SetViewport(int width, int height)
        {
            if (width > 0 && height > 0 && !_closed)
                Post("Emulation.setDeviceMetricsOverride", new { width, height, deviceScaleFactor = 1, mobile = false });
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (_mappings)
                _mappings[hostName] = (Path.GetFullPath(folderPath), accessKind);
            _fetchReady = Task.WhenAll(_sessions.Keys.Select(EnableFetch));
        }

        private Task EnableFetch(string sessionId)
        {
            object[] patterns;
            lock (_mappings)
                patterns = _mappings.Keys.SelectMany(host => new[] { "https://" + host + "/*", "http://" + host + "/*" })
                    .Select(pattern => (object)new { urlPattern = pattern, requestStage = "Request" }).ToArray();
            return patterns.Length == 0 ? Task.CompletedTask : Send("Fetch.enable", new { patterns }, sessionId);
        }

        /// <summary>
        /// No check is made on the URI here, whereas WebView2 throws ArgumentException for one that
        /// is not absolute. The navigation waits until the Fetch.enable for the current mappings is
        /// answered, and a failure is only logged.
        /// </summary>
        public void Navigate(string uri)
        {
            var ready = _fetchReady;
            ready.ContinueWith(_ => Send("Page.navigate", new { url = uri })).Unwrap().Forget("Navigate");
        }

        /// <summary>
        /// This method is internal here, while WebView2's ExecuteScriptAsync is public.
        /// </summary>
        internal async Task<string> ExecuteScriptAsync(string script)
        {
            var answer = await Send("Runtime.evaluate", new { expression = script, returnByValue = true, awaitPromise = false }).ConfigureAwait(false);
            var exception = answer.Get("exceptionDetails");
            if (exception.ValueKind == JsonValueKind.Object)
            {
                var description = exception.Get("exception").Str("description");
                throw new InvalidOperationException(description.Length > 0 ? description : exception.Str("text"));
            }
            var result = answer.Get("result");
            if (result.Str("subtype") == "promise")
                return "{}";
            return result.TryGetProperty("value", out var value) ? value.GetRawText() : "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png";
            var answer = await Send("Page.captureScreenshot", new { format }).ConfigureAwait(false);
            var bytes = Convert.FromBase64String(answer.Str("data"));
            await imageStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        /// <summary>
        /// The printDialogKind argument is ignored, so both kinds write the PDF. WebView2 instead
        /// opens its own preview for Browser and the operating system's dialog for System.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            // Stand-in for the print preview: the page is printed to a PDF in the user data folder,
            // where the preview shows it, and the page is told the preview closed. The afterprint
            // that printing itself raises is held back, so the page gets exactly one, at the end.
            const string hold = "window.__webview2StandInHold?.(true)";
            const string release = "window.__webview2StandInHold?.(false); window.dispatchEvent(new Event('afterprint'))";
            _ = Task.Run(async () =>
            {
                try
                {
                    await Send("Runtime.evaluate", new { expression = hold }).ConfigureAwait(false);
                    var pdf = await PrintToPdfAsync(new
                    {
                        printBackground = true, displayHeaderFooter = false, preferCSSPageSize = true,
                        marginTop = 0, marginBottom = 0, marginLeft = 0, marginRight = 0,
                    }).ConfigureAwait(false);
                    var folder = Path.Combine(Environment.UserDataFolder, "print-preview");
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, $"print-preview-{DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf"), pdf);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("WebView2 stand-in: print preview failed: " + exception.Message);
                }
                try
                {
                    await Send("Runtime.evaluate", new { expression = release }).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }

        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var printer = printSettings.PrinterName;
            if (string.IsNullOrEmpty(printer))
            {
                var (code, output) = await RunAsync("lpstat", "-d").ConfigureAwait(false);
                printer = code == 0 && output.Contains(": ") ? output.Substring(output.IndexOf(": ", StringComparison.Ordinal) + 2).Trim() : "";
            }
            if (printer.Length == 0 || printer.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '/') ||
                (await RunAsync("lpstat", "-p \"" + printer + "\"").ConfigureAwait(false)).ExitCode != 0)
                return CoreWebView2PrintStatus.PrinterUnavailable;
            var file = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                // With MediaSize Default the paper is US Letter, 8.5 by 11 inches, instead of the
                // printer's own default size as in WebView2. ShouldPrintSelectionOnly is never
                // read, so the whole page, or PageRanges, is printed.
                var custom = printSettings.MediaSize == CoreWebView2PrintMediaSize.Custom;
                // A ScaleFactor outside 0.1 to 2 is clamped here (5 prints at 2, 0 at 0.1), where
                // WebView2 refuses such a value with ArgumentException.
                var pdf = await PrintToPdfAsync(new
                {
                    landscape = printSettings.Orientation == CoreWebView2PrintOrientation.Landscape,
                    displayHeaderFooter = printSettings.ShouldPrintHeaderAndFooter,
                    printBackground = printSettings.ShouldPrintBackgrounds,
                    scale = Math.Min(2, Math.Max(0.1, printSettings.ScaleFactor)),
                    paperWidth = custom ? printSettings.PageWidth : 8.5,
                    paperHeight = custom ? printSettings.PageHeight : 11,
                    marginTop = printSettings.MarginTop, marginBottom = printSettings.MarginBottom,
                    marginLeft = printSettings.MarginLeft, marginRight = printSettings.MarginRight,
                    pageRanges = printSettings.PageRanges ?? "",
                }).ConfigureAwait(false);
                File.WriteAllBytes(file, pdf);
                var collate = printSettings.Collation switch
                {
                    CoreWebView2PrintCollation.Collated => " -o collate=true",
                    CoreWebView2PrintCollation.Uncollated => " -o collate=false",
                    _ => "",
                };
                var (exitCode, _) = await RunAsync("lp", $"-d \"{printer}\" -n {Math.Max(1, printSettings.Copies)}{collate} -- \"{file}\"").ConfigureAwait(false);
                return exitCode == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("WebView2 stand-in: printing failed: " + exception.Message);
                return CoreWebView2PrintStatus.OtherError;
            }
            finally
            {
                File.Delete(file);
            }
        }

        private async Task<byte[]> PrintToPdfAsync(object parameters)
        {
            var answer = await Send("Page.printToPDF", parameters).ConfigureAwait(false);
            return Convert.FromBase64String(answer.Str("data"));
        }

        private static Task<(int ExitCode, string Output)> RunAsync(string program, string arguments) => Task.Run(() =>
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                })!;
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    Console.Error.WriteLine($"WebView2 stand-in: {program}: {error.Result.Trim()}");
                return (process.ExitCode, output);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"WebView2 stand-in: {program}: {exception.Message}");
                return (-1, "");
            }
        });

        /// <summary>Whether an event from the shared browser connection belongs to this view.</summary>
        internal bool OwnsEvent(string method, string? sessionId, JsonElement parameters)
        {
            if (sessionId != null)
                return _sessions.ContainsKey(sessionId);
            return method switch
            {
                "Browser.downloadWillBegin" => parameters.Str("frameId") == TargetId,
                "Browser.downloadProgress" => _downloads.ContainsKey(parameters.Str("guid")),
                "Target.targetCreated" => parameters.Get("targetInfo").Str("openerId") == TargetId,
                _ => false,
            };
        }

        /// <summary>Handles an event on the receive thread; anything for the program is posted to the UI thread.</summary>
        internal void OnEvent(string method, string? sessionId, JsonElement parameters)
        {
            switch (method)
            {
                case "Page.screencastFrame":
                    // Acknowledged after painting is prepared, so chromium never runs ahead of the control.
                    try
                    {
                        FrameReceived?.Invoke(Convert.FromBase64String(parameters.Str("data")));
                    }
                    finally
                    {
                        Post("Page.screencastFrameAck", new { sessionId = parameters.Get("sessionId").GetInt32() });
                    }
                    break;
                case "Runtime.bindingCalled" when parameters.Str("name") == BindingName:
                    var json = parameters.Str("payload");
                    _post(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json }));
                    break;
                case "Fetch.requestPaused":
                    _ = Task.Run(() => ServeAsync(sessionId!, parameters));
                    break;
                case "Target.attachedToTarget":
                    // Workers (pdf.js's module worker) get their own session: their requests are
                    // mapped there too before they are let run.
                    var child = parameters.Str("sessionId");
                    _sessions[child] = true;
                    EnableFetch(child).ContinueWith(_ => Send("Runtime.runIfWaitingForDebugger", null, child)).Unwrap().Forget("runIfWaitingForDebugger");
                    break;
                case "Target.detachedFromTarget":
                    _sessions.TryRemove(parameters.Str("sessionId"), out _);
                    break;
                case "Inspector.targetCrashed":
                    // Only RenderProcessExited is raised here, besides BrowserProcessExited from
                    // OnBrowserExited. A hung renderer never gives RenderProcessUnresponsive as it
                    // would in WebView2.
                    _post(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited }));
                    break;
                case "Page.windowOpen":
                    // The event arguments carry no URI, and Handled is never read. The new page is
                    // closed by the Target.targetCreated case whatever the handler does, whereas
                    // WebView2 opens a window unless the handler sets Handled or NewWindow.
                    _post(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs()));
                    break;
                case "Target.targetCreated" when parameters.Get("targetInfo").Str("type") == "page":
                    // A window the page opened (not blocked as a popup) cannot be shown here: it is closed.
                    Connection.SendAsync("Target.closeTarget", new { targetId = parameters.Get("targetInfo").Str("targetId") }).Forget("closeTarget");
                    break;
                case "Browser.downloadWillBegin":
                    var download = new Download { Guid = parameters.Str("guid"), SuggestedName = parameters.Str("suggestedFilename") };
                    _downloads[download.Guid] = download;
                    _post(() => StartDownload(download));
                    break;
                case "Browser.downloadProgress" when parameters.Str("state") != "inProgress":
                    var state = parameters.Str("state");
                    if (_downloads.TryGetValue(parameters.Str("guid"), out var progressed))
                        _post(() => { progressed.FinalState = state; FinishDownload(progressed); });
                    break;
            }
        }

        private async Task ServeAsync(string sessionId, JsonElement parameters)
        {
            var requestId = parameters.Str("requestId");
            try
            {
                var url = new Uri(parameters.Get("request").Str("url"));
                (string Folder, CoreWebView2HostResourceAccessKind Access) mapping;
                bool mapped;
                lock (_mappings)
                    mapped = _mappings.TryGetValue(url.Host, out mapping);
                if (!mapped)
                {
                    await Send("Fetch.continueRequest", new { requestId }, sessionId).ConfigureAwait(false);
                    return;
                }
                var path = Path.GetFullPath(Path.Combine(mapping.Folder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/')));
                var inside = path.StartsWith(mapping.Folder.TrimEnd('/') + "/", StringComparison.Ordinal);
                var found = inside && File.Exists(path);
                var body = found ? File.ReadAllBytes(path) : System.Text.Encoding.UTF8.GetBytes("Not found");
                var headers = new List<object>
                {
                    new { name = "Content-Type", value = !found ? "text/plain; charset=utf-8" : ContentTypes.TryGetValue(Path.GetExtension(path), out var type) ? type : "application/octet-stream" },
                    new { name = "Cache-Control", value = "no-cache" },
                };
                // Deny and DenyCors are treated alike: only Allow adds the CORS header, and no
                // request from another origin is refused. In WebView2, Deny also blocks plain
                // cross-origin use, such as a script or image source.
                if (mapping.Access == CoreWebView2HostResourceAccessKind.Allow)
                    headers.Add(new { name = "Access-Control-Allow-Origin", value = "*" });
                await Send("Fetch.fulfillRequest", new
                {
                    requestId, responseCode = found ? 200 : 404, responsePhrase = found ? "OK" : "Not Found",
                    responseHeaders = headers, body = Convert.ToBase64String(body),
                }, sessionId).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("WebView2 stand-in: serving failed: " + exception.Message);
                Send("Fetch.failRequest", new { requestId, errorReason = "Failed" }, sessionId).Forget("failRequest");
            }
        }

        private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".css"] = "text/css; charset=utf-8",
            [".js"] = "text/javascript; charset=utf-8", [".mjs"] = "text/javascript; charset=utf-8", [".json"] = "application/json",
            [".map"] = "application/json", [".ftl"] = "text/plain; charset=utf-8", [".txt"] = "text/plain; charset=utf-8",
            [".properties"] = "text/plain; charset=utf-8", [".xml"] = "application/xml", [".pdf"] = "application/pdf",
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon", [".webp"] = "image/webp", [".woff"] = "font/woff",
            [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".otf"] = "font/otf", [".pfb"] = "application/x-font-type1",
            [".wasm"] = "application/wasm", [".bcmap"] = "application/octet-stream",
        };

        private sealed class Download
        {
            public readonly CoreWebView2DownloadOperation Operation = new();
            public string Guid = "", SuggestedName = "", Target = "";
            public string? FinalState;
            public bool Decided, Cancelled;
        }

        /// <summary>UI thread: asks the program where the download goes (or whether to cancel it).</summary>
        private void StartDownload(Download download)
        {
            var downloads = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var args = new CoreWebView2DownloadStartingEventArgs
            {
                DownloadOperation = download.Operation,
                ResultFilePath = Path.Combine(downloads, download.SuggestedName.Length > 0 ? Path.GetFileName(download.SuggestedName) : "download"),
            };
            try
            {
                // Handled is not read, since there is no download UI to hide; only Cancel and
                // ResultFilePath are taken back from the handler.
                DownloadStarting?.Invoke(this, args);
            }
            finally
            {
                download.Decided = true;
                download.Cancelled = args.Cancel;
                download.Target = args.ResultFilePath;
                if (!args.Cancel)
                    download.Operation.ResultFilePath = args.ResultFilePath;
                else if (download.FinalState == null)
                    Connection.SendAsync("Browser.cancelDownload", new { guid = download.Guid }).Forget("cancelDownload");
                FinishDownload(download);
            }
        }

        /// <summary>UI thread: once the program has decided and chromium has finished, the file is moved into place.</summary>
        private void FinishDownload(Download download)
        {
            if (!download.Decided || download.FinalState == null)
                return;
            _downloads.TryRemove(download.Guid, out _);
            var temporary = Path.Combine(Environment.DownloadFolder, download.Guid);
            var operation = download.Operation;
            if (download.FinalState == "completed" && !download.Cancelled)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(download.Target)!);
                    File.Delete(download.Target);
                    File.Move(temporary, download.Target);
                    operation.State = CoreWebView2DownloadState.Completed;
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("WebView2 stand-in: download failed: " + exception.Message);
                    operation.InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
                    operation.State = CoreWebView2DownloadState.Interrupted;
                }
            }
            else
            {
                // Any end other than completed, such as chromium's canceled, counts as
                // NetworkFailed unless the program cancelled, so the exact reasons WebView2 can
                // report never appear.
                operation.InterruptReason = download.Cancelled ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.NetworkFailed;
                operation.State = CoreWebView2DownloadState.Interrupted;
            }
            if (File.Exists(temporary))
                File.Delete(temporary);
            operation.RaiseStateChanged();
        }

        internal void OnBrowserExited()
        {
            if (!_closed)
                _post(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited }));
        }

        internal void Close()
        {
            if (_closed)
                return;
            _closed = true;
            FrameReceived = null;
            if (!Environment.IsClosed)
                Connection.SendAsync("Target.closeTarget", new { targetId = TargetId }).Forget("closeTarget");
            Environment.RemoveView(this);
        }
    }
}
