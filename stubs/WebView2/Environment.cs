// Stand-in for Microsoft Edge WebView2: the work is handed to Debian's headless chromium.
// This file starts the browser with the user data folder, connects to it over CDP on
// 127.0.0.1 and ends it again (with every child process) when the last view or the app goes.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private readonly List<CoreWebView2> _views = new();
        private readonly ConcurrentQueue<string> _output = new();
        private readonly Process _process = new() { EnableRaisingEvents = true };
        private int _closed;

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        internal string UserDataFolder { get; }
        internal string DownloadFolder => Path.Combine(UserDataFolder, "stand-in-downloads");
        internal CdpConnection Connection { get; private set; } = null!;
        internal bool IsClosed => _closed != 0;

        public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
        {
            var executable = browserExecutableFolder != null && File.Exists(Path.Combine(browserExecutableFolder, "chromium"))
                ? Path.Combine(browserExecutableFolder, "chromium")
                : "/usr/bin/chromium";
            userDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule?.FileName ?? "app") + ".WebView2"));
            Directory.CreateDirectory(userDataFolder);
            var portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);

            var arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --no-default-browser-check " +
                "--disable-background-networking --disable-component-update --disable-sync --disable-extensions " +
                "--disable-default-apps --password-store=basic --window-size=1280,800 " +
                "--remote-debugging-address=127.0.0.1 --remote-debugging-port=0 \"--user-data-dir=" + userDataFolder + "\" about:blank";
            // setpriv gives chromium a parent-death signal, so it also ends when this process dies
            // without running its exit handlers (a crash, SIGKILL).
            var setpriv = File.Exists("/usr/bin/setpriv");
            var environment = new CoreWebView2Environment(userDataFolder);
            var process = environment._process;
            process.StartInfo = new ProcessStartInfo(setpriv ? "/usr/bin/setpriv" : executable,
                setpriv ? "--pdeathsig SIGKILL \"" + executable + "\" " + arguments : arguments)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true,
            };
            process.ErrorDataReceived += (_, e) => environment.KeepOutput(e.Data);
            process.OutputDataReceived += (_, e) => environment.KeepOutput(e.Data);
            process.Exited += (_, _) => environment.OnBrowserGone();
            // The parent-death signal follows the thread that started the process, so a thread of
            // its own starts chromium and lives exactly as long as chromium does.
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            new Thread(() =>
            {
                try
                {
                    process.Start();
                }
                catch (Exception exception)
                {
                    started.SetException(exception);
                    return;
                }
                started.SetResult(true);
                process.WaitForExit();
            }) { IsBackground = true, Name = "chromium" }.Start();
            await started.Task.ConfigureAwait(false);
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => environment.Close();
            System.Windows.Forms.Application.ApplicationExit += (_, _) => environment.Close();

            try
            {
                var waited = Stopwatch.StartNew();
                var lines = Array.Empty<string>();
                while (lines.Length < 2 || lines[1].Trim().Length == 0)
                {
                    if (process.HasExited)
                        throw new InvalidOperationException("chromium wurde beim Start beendet:\n" + string.Join("\n", environment._output));
                    if (waited.Elapsed > TimeSpan.FromSeconds(30))
                        throw new TimeoutException("chromium meldet keinen DevTools-Port:\n" + string.Join("\n", environment._output));
                    await Task.Delay(50).ConfigureAwait(false);
                    try
                    {
                        lines = File.Exists(portFile) ? File.ReadAllText(portFile).Split('\n') : lines;
                    }
                    catch (IOException)
                    {
                    }
                }
                var connection = await CdpConnection.ConnectAsync(new Uri("ws://127.0.0.1:" + int.Parse(lines[0].Trim()) + lines[1].Trim())).ConfigureAwait(false);
                environment.Connection = connection;
                connection.ClosedUnexpectedly += environment.OnBrowserGone;
                connection.EventReceived += environment.OnEvent;
                Directory.CreateDirectory(environment.DownloadFolder);
                await connection.SendAsync("Browser.setDownloadBehavior",
                    new { behavior = "allowAndName", downloadPath = environment.DownloadFolder, eventsEnabled = true }).ConfigureAwait(false);
                await connection.SendAsync("Target.setDiscoverTargets", new { discover = true }).ConfigureAwait(false);
                return environment;
            }
            catch
            {
                environment.Close();
                throw;
            }
        }

        public CoreWebView2PrintSettings CreatePrintSettings() => new();

        private void KeepOutput(string? line)
        {
            if (line == null)
                return;
            _output.Enqueue(line);
            while (_output.Count > 20)
                _output.TryDequeue(out _);
        }

        internal void AddView(CoreWebView2 view)
        {
            lock (_views)
                _views.Add(view);
        }

        /// <summary>Removes a view; the browser ends with the last one.</summary>
        internal void RemoveView(CoreWebView2 view)
        {
            lock (_views)
            {
                _views.Remove(view);
                if (_views.Count > 0)
                    return;
            }
            Close();
        }

        private CoreWebView2[] Views()
        {
            lock (_views)
                return _views.ToArray();
        }

        private void OnEvent(string method, string? sessionId, JsonElement parameters)
        {
            // A download from a frame no view knows (an iframe) goes to the first view.
            var views = Views();
            var owner = views.FirstOrDefault(view => view.OwnsEvent(method, sessionId, parameters)) ??
                (method == "Browser.downloadWillBegin" ? views.FirstOrDefault() : null);
            owner?.OnEvent(method, sessionId, parameters);
        }

        private void OnBrowserGone()
        {
            if (IsClosed)
                return;
            foreach (var view in Views())
                view.OnBrowserExited();
            Close();
        }

        /// <summary>Ends chromium and all of its child processes; safe to call more than once.</summary>
        internal void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            var tree = ProcessTree(_process.Id);
            try
            {
                if (!_process.HasExited && Connection != null)
                {
                    Connection.SendAsync("Browser.close").ContinueWith(_ => { });
                    _process.WaitForExit(3000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            Connection?.Close();
            foreach (var pid in tree)
            {
                try
                {
                    using var child = Process.GetProcessById(pid);
                    child.Kill();
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            }
            // Killed children are reaped by init; wait a moment so none is left behind as a zombie.
            var waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < 3000 && tree.Any(pid => Directory.Exists("/proc/" + pid)))
                Thread.Sleep(50);
            try
            {
                Directory.Delete(DownloadFolder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>The process and all its descendants, read from /proc (root first).</summary>
        private static List<int> ProcessTree(int root)
        {
            var parents = new Dictionary<int, int>();
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (!int.TryParse(Path.GetFileName(directory), out var pid))
                        continue;
                    var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                    parents[pid] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                }
                catch (IOException)
                {
                }
            }
            var tree = new List<int> { root };
            for (var i = 0; i < tree.Count; i++)
                tree.AddRange(parents.Where(pair => pair.Value == tree[i]).Select(pair => pair.Key));
            return tree;
        }
    }
}
