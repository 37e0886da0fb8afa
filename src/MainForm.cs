/*
 * Hosts a local PDF viewer in a WebView2 control and ties it to the window's lifecycle, keyboard
 * shortcuts, menus, update checks, file opening and printing. On first show, the viewer's browser
 * starts while any initial PDF is parsed on a worker thread, and the parsed workspace is displayed
 * once both are done. Open requests from other processes are moved onto the UI thread, queued, and
 * opened one at a time once the user agrees to discard changes. Both print paths hand the viewer a
 * token and wait on a pending completion source that is resolved from outside the request method
 * or failed by WebViewOnProcessFailed. Several flags shared across methods (_webViewReady,
 * _viewerDocumentReady, _printUiOpen, _exitRequested) decide which commands may run at any moment.
 */
using System.Diagnostics;
using System.Buffers;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CalteFen;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the selected page indices in ascending order. The Cast is needed because
    /// SelectedIndices is a non-generic collection.
    /// </summary>
    internal int[] SelectedPagesForTest =>
        _pageList.SelectedIndices.Cast<int>().Order().ToArray();

    /// <summary>
    /// Writes the viewer's current rendering as a PNG, overwriting any existing file. It needs
    /// CoreWebView2 to be initialized already.
    /// </summary>
    internal async Task CaptureViewerForTestAsync(string outputPath)
    {
        using var output = new FileStream(
            outputPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        await _webView.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png,
            output);
    }

    internal async Task VerifyImmediateDownloadErrorForTestAsync()
    {
        // Replaces the viewer's download function with one that reports a download-error message
        // carrying the token and then throws, so both error channels fire at once.
        await _webView.ExecuteScriptAsync("""
            window.caltefenDownload = async token => {
              chrome.webview.postMessage({
                type: "download-error",
                token,
                message: "Absichtlicher Speichertestfehler",
              });
              throw new Error("Absichtlicher Speichertestfehler");
            };
            """);
        // Times how long the injected failure takes to reach the C# side.
        var failureStopwatch = Stopwatch.StartNew();
        try
        {
            // The request must fail with an IOException that carries the injected message. If it
            // returns normally, the next line fails the test; that InvalidOperationException is
            // not caught below because the filter only accepts IOException.
            await RequestViewerPdfAsync(_previewDirectory);
            throw new InvalidOperationException("Der absichtliche Speichertestfehler wurde nicht erkannt.");
        }
        catch (IOException exception) when (exception.Message.Contains(
            "Absichtlicher Speichertestfehler",
            StringComparison.Ordinal))
        {
            // A failure that arrives after more than 3 seconds means the error was only noticed
            // late, for example through a timeout, rather than passed straight from the viewer.
            if (failureStopwatch.Elapsed > TimeSpan.FromSeconds(3))
                throw new InvalidOperationException(
                    "Der Viewer-Fehler wurde nicht sofort an calteFen übermittelt.",
                    exception);
        }
    }

    /// <summary>
    /// May be called from any thread, for instance by whatever receives another instance's
    /// forwarded arguments.
    /// </summary>
    internal void HandleExternalOpenRequest(string filePath)
    {
        if (IsDisposed)
            return;

        // Posts the same call onto the UI thread and returns, so all later steps run on the form's
        // thread.
        if (InvokeRequired)
        {
            try
            {
                // BeginInvoke throws InvalidOperationException once the window handle is gone.
                BeginInvoke(() => HandleExternalOpenRequest(filePath));
            }
            catch (InvalidOperationException)
            {
                // The window is closing.
            }
            return;
        }

        // The window is restored even when the path is blank, so a launch without a file still
        // brings the running window forward.
        RestoreFromBackground();
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Windows can start one redirected process per selected PDF or activation callback.
        _externalOpenQueue.Enqueue(Path.GetFullPath(filePath));
        // Fire-and-forget. ProcessExternalOpenQueueAsync ignores the call if a run is already
        // draining the queue, and that run also picks up this new entry.
        _ = ProcessExternalOpenQueueAsync();
    }

    /// <summary>
    /// Does nothing after RequestExit has set _exitRequested, so a late open request cannot bring a
    /// closing window back.
    /// </summary>
    private void RestoreFromBackground()
    {
        if (IsDisposed || _exitRequested)
            return;

        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        if (WindowState == FormWindowState.Minimized)
            ShowWindowAsync(Handle, 9);
        BringToFront();
        // Windows can refuse to move a window to the foreground; Activate is the fallback in that
        // case.
        if (!SetForegroundWindow(Handle))
            Activate();
    }

    /// <summary>
    /// Hides the window and removes it from the taskbar while the process keeps running.
    /// </summary>
    private void HideInBackground()
    {
        Hide();
        ShowInTaskbar = false;
    }

    /// <summary>
    /// The flag is set before anything else so that RestoreFromBackground ignores any requests that
    /// arrive while the window closes.
    /// </summary>
    private void RequestExit()
    {
        _exitRequested = true;
        StopOtherInstances();
        Close();
    }

    /// <summary>
    /// Kills every other process whose name matches AppTitle. The current process is skipped by
    /// comparing process IDs.
    /// </summary>
    private static void StopOtherInstances()
    {
        int currentPid = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName(AppTitle))
            try
            {
                if (process.Id != currentPid)
                    process.Kill();
            }
            catch
            {
                // The instance may already have exited.
            }
            finally
            {
                // Each Process object returned by GetProcessesByName is disposed, whether or not
                // Kill succeeded.
                process.Dispose();
            }
    }

    /// <summary>
    /// Returning true marks the key as handled, so it neither reaches the focused control (such as
    /// the viewer) nor the base implementation. Ctrl+S and Ctrl+Shift+S are different combined
    /// values, so the cases do not overlap.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.O:
                _ = OpenFromDialogAsync();
                return true;
            case Keys.Control | Keys.S:
                _ = SaveAsync(saveAs: true);
                return true;
            case Keys.Control | Keys.Shift | Keys.S:
                _ = SaveAsAsync();
                return true;
            case Keys.Control | Keys.P:
                _ = ShowPrintPreviewAsync();
                return true;
            case Keys.Control | Keys.F:
                OpenFindBar();
                return true;
            // Delete is taken over only while the page list has focus, so Delete still works
            // normally in other controls.
            case Keys.Delete when _pageList.ContainsFocus:
                _ = DeleteSelectedAsync();
                return true;
            case Keys.Control | Keys.Up:
                _ = MoveSelectedAsync(-1);
                return true;
            case Keys.Control | Keys.Down:
                _ = MoveSelectedAsync(1);
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Runs only when the browser and a loaded document are both ready; otherwise the viewer's find
    /// function may not exist yet.
    /// </summary>
    private void OpenFindBar()
    {
        if (!_webViewReady || !_viewerDocumentReady || _webView.CoreWebView2 == null)
            return;
        _ = _webView.ExecuteScriptAsync("window.caltefenOpenFind();");
    }


    /// <summary>
    /// _updateCheckRunning stops a manual check and the startup check from overlapping. When
    /// showWhenCurrent is false, only the Ready outcome produces any UI.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool showWhenCurrent)
    {
        if (_updateCheckRunning)
            return;
        _updateCheckRunning = true;
        try
        {
            UpdateResult result;
            // The wait cursor covers only the network check and download, not the dialogs that
            // follow.
            using (new WaitCursorScope())
                result = await _updates.CheckAndDownloadAsync();

            switch (result.Outcome)
            {
                case UpdateOutcome.Ready:
                    // A downloaded update is offered even during a silent check.
                    await OfferRestartAsync(result.Version);
                    break;
                case UpdateOutcome.Current:
                    if (showWhenCurrent)
                        MessageBox.Show(
                            this,
                            "calteFen " + AppVersion + " ist aktuell.",
                            "Keine neue Version",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    break;
                case UpdateOutcome.NotInstalled:
                    if (showWhenCurrent)
                        MessageBox.Show(
                            this,
                            "Automatische Updates stehen zur Verfügung, sobald calteFen mit dem Setup installiert wurde. Eine einzeln kopierte calteFen.exe kann sich nicht selbst ersetzen.",
                            "Ohne Installation",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    break;
                case UpdateOutcome.Failed:
                    if (showWhenCurrent)
                        MessageBox.Show(
                            this,
                            "Es konnte nicht nach Updates gesucht werden. Besteht eine Verbindung zum Internet?",
                            "Suche fehlgeschlagen",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    break;
            }
        }
        finally
        {
            // Cleared in finally so that an exception from the check does not block later checks.
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// During a busy operation, the update is only announced in the status bar.
    /// </summary>
    private async Task OfferRestartAsync(string version)
    {
        if (IsInteractionBlocked)
        {
            SetStatus("Update " + version + " bereit – nach der laufenden Aktion unter Hilfe abrufen.");
            return;
        }

        var answer = MessageBox.Show(
            this,
            $"calteFen {version} ist bereit. Sie haben {AppVersion}.\n\n" +
            "Jetzt neu starten und übernehmen?",
            "Update bereit",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        // IsInteractionBlocked is checked again after the modal box and after the awaited
        // confirmation, because an operation can start while either one is open.
        if (answer != DialogResult.Yes || IsInteractionBlocked ||
            !await ConfirmDiscardChangesAsync() || IsInteractionBlocked)
            return;

        // Other instances are killed before the update is applied and the app restarts.
        StopOtherInstances();
        _updates.ApplyAndRestart();
    }

    // Once per day at most, and only shortly after a direct start (not on background launches).
    private static string UpdateStampPath => AppPaths.UpdateStamp;

    /// <summary>
    /// Returns false only if the stamp file exists, parses as a date and that date is today. Any
    /// read or parse error results in a check.
    /// </summary>
    private static bool ShouldCheckToday()
    {
        try
        {
            if (File.Exists(UpdateStampPath) &&
                DateTime.TryParse(File.ReadAllText(UpdateStampPath), out var last) &&
                last.Date == DateTime.Today)
                return false;
        }
        catch
        {
        }
        return true;
    }

    private static void RememberCheckedToday()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UpdateStampPath)!);
            // Writes today's date in round-trip format, which TryParse above reads back. If the
            // write fails, another check may run later the same day.
            File.WriteAllText(UpdateStampPath, DateTime.Today.ToString("O"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Skipped on hidden (background) starts. The 3-second delay keeps the check away from startup
    /// work.
    /// </summary>
    private async Task RunStartupUpdateCheckAsync()
    {
        if (_startHidden || !ShouldCheckToday())
            return;
        await Task.Delay(TimeSpan.FromSeconds(3));
        // The window may have been closed or hidden during the delay.
        if (IsDisposed || !Visible)
            return;
        // The stamp is written before the check, so a failed or silent check still counts for
        // today.
        RememberCheckedToday();
        await CheckForUpdatesAsync(false);
    }

    /// <summary>
    /// The same key combinations are handled in ProcessCmdKey, which returns without calling the
    /// base implementation for them. Here they mainly appear as shortcut labels in the menu.
    /// </summary>
    private MenuStrip CreateMenu()
    {
        var menu = new MenuStrip();

        var fileMenu = new ToolStripMenuItem("&Datei");
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("Ö&ffnen …", null, async (_, _) => await OpenFromDialogAsync(), Keys.Control | Keys.O));
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Speichern", null, async (_, _) => await SaveAsync(saveAs: true), Keys.Control | Keys.S));
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("Speichern &unter …", null, async (_, _) => await SaveAsAsync(), Keys.Control | Keys.Shift | Keys.S));
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Drucken …", null, async (_, _) => await ShowPrintPreviewAsync(), Keys.Control | Keys.P));
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Klassisch drucken …", null, async (_, _) => await PrintWithClassicDialogAsync()));
        fileMenu.DropDownItems.Add(new ToolStripSeparator());
        // Alt+F4 goes through RequestExit, which also stops other instances, rather than just
        // closing the window.
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Beenden", null, (_, _) => RequestExit(), Keys.Alt | Keys.F4));

        var pageMenu = new ToolStripMenuItem("&Seite");
        pageMenu.DropDownItems.Add("Nach &links drehen", null, async (_, _) => await RotateSelectedAsync(-90));
        pageMenu.DropDownItems.Add("Nach &rechts drehen", null, async (_, _) => await RotateSelectedAsync(90));
        pageMenu.DropDownItems.Add("&Löschen", null, async (_, _) => await DeleteSelectedAsync());
        pageMenu.DropDownItems.Add(new ToolStripSeparator());
        pageMenu.DropDownItems.Add("Nach &oben verschieben", null, async (_, _) => await MoveSelectedAsync(-1));
        pageMenu.DropDownItems.Add("Nach &unten verschieben", null, async (_, _) => await MoveSelectedAsync(1));

        var helpMenu = new ToolStripMenuItem("&Hilfe");
        helpMenu.DropDownItems.Add("Nach &Updates suchen …", null, async (_, _) => await CheckForUpdatesAsync(true));
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        // This message box is shown without an owner window, unlike the other dialogs in this
        // form.
        helpMenu.DropDownItems.Add(
            "&Über calteFen",
            null,
            (_, _) => MessageBox.Show(
                "calteFen " + AppVersion + "\n\nLokale PDF-Anzeige, Texteingabe, Drucken und Seitenbearbeitung.\nKeine Cloud-Funktionen.",
                "Über calteFen",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information));

        menu.Items.AddRange(new ToolStripItem[] { fileMenu, pageMenu, helpMenu });

        return menu;
    }

    /// <summary>
    /// Builds a text-only toolbar button with a tooltip and attaches the click handler.
    /// </summary>
    private static ToolStripButton CreateToolbarButton(string text, string toolTipText, EventHandler handler)
    {
        var button = new ToolStripButton(text)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = toolTipText,
            AutoSize = true,
            Padding = new Padding(5, 2, 5, 2)
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// An async void event handler: exceptions are caught inside it, except those from WebView
    /// initialization on the path without a file.
    /// </summary>
    private async void MainFormOnShown(object? sender, EventArgs e)
    {
        // A hidden start stays hidden; otherwise the window is made fully opaque and shown in the
        // taskbar.
        if (_startHidden)
            Hide();
        else
        {
            Opacity = 1;
            ShowInTaskbar = true;
        }

        Task<PdfWorkspace>? initialWorkspaceTask = null;
        // A file passed at startup is opened only if it still exists.
        if (!string.IsNullOrWhiteSpace(_initialFilePath) && File.Exists(_initialFilePath))
        {
            SetBusy(true, "PDF wird geöffnet …");
            _documentOpenStopwatch = Stopwatch.StartNew();
            // Parse the PDF off the UI thread while the WebView2 browser process initializes.
            initialWorkspaceTask = Task.Run(() => PdfWorkspace.OpenForDisplay(_initialFilePath));
        }

        var webViewTask = InitializeWebViewAsync();
        if (initialWorkspaceTask == null)
        {
            await webViewTask;
            _ = RunStartupUpdateCheckAsync();
            return;
        }

        try
        {
            // Waits for both tasks. If either one faults, the exception is caught below and shown
            // as an open error.
            await Task.WhenAll(webViewTask, initialWorkspaceTask);
            // Already completed at this point; awaiting it again only retrieves the workspace.
            var workspace = await initialWorkspaceTask;
            await DisplayWorkspaceAsync(workspace);
        }
        catch (Exception exception)
        {
            ShowOpenError(exception);
        }
        finally
        {
            SetBusy(false);
        }
        // The update check runs after the first document is displayed or has failed to open.
        _ = RunStartupUpdateCheckAsync();
    }

    /// <summary>
    /// Any failure, including missing viewer assets, is caught below. The viewer message is then
    /// shown and _viewerShellReady is resolved with false so that waiters do not hang.
    /// </summary>
    private async Task InitializeWebViewAsync()
    {
        try
        {
            var viewerAssetsDirectory = Path.Combine(AppContext.BaseDirectory, "ViewerAssets");
            if (!Directory.Exists(viewerAssetsDirectory))
                throw new DirectoryNotFoundException(
                    "Die lokalen Komponenten für die PDF-Anzeige fehlen. Installieren Sie calteFen erneut.");

            // The viewer cache is prepared on a worker thread while the browser environment
            // starts. It is awaited before the virtual host is mapped onto the cache directory.
            var prepareCacheTask = Task.Run(() => PrepareViewerCache(viewerAssetsDirectory));

            Directory.CreateDirectory(_webViewUserDataDirectory);
            // Preferences are written into the user data folder before the environment is created
            // on that folder.
            PrintPreviewPreferences.ApplyDefaults(_webViewUserDataDirectory);
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: _webViewUserDataDirectory);
            await _webView.EnsureCoreWebView2Async(environment);

            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            // Marking new-window requests as handled without supplying a window suppresses
            // pop-ups.
            _webView.CoreWebView2.NewWindowRequested += (_, eventArgs) => eventArgs.Handled = true;
            _webView.CoreWebView2.ProcessFailed += WebViewOnProcessFailed;
            await prepareCacheTask;
            Directory.CreateDirectory(_previewDirectory);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "caltefen.local",
                _viewerCacheDirectory,
                CoreWebView2HostResourceAccessKind.DenyCors);
            _webView.CoreWebView2.WebMessageReceived += WebViewOnWebMessageReceived;
            // Only the multiple-automatic-downloads permission is decided here; all other kinds
            // are left to the default handling.
            _webView.CoreWebView2.PermissionRequested += (_, permission) =>
            {
                if (permission.PermissionKind != CoreWebView2PermissionKind.MultipleAutomaticDownloads)
                    return;
                var allow = _pendingDownload != null &&
                    Uri.TryCreate(permission.Uri, UriKind.Absolute, out var origin) &&
                    origin.Scheme == Uri.UriSchemeHttps &&
                    origin.Host == "caltefen.local" &&
                    origin.IsDefaultPort;
                permission.State = allow
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                // Not saved in the profile, so every request is decided again.
                permission.SavesInProfile = false;
                permission.Handled = true;
            };
            _webView.CoreWebView2.DownloadStarting += WebViewOnDownloadStarting;
            // Set just before navigation, so the browser counts as ready even before the viewer
            // page has loaded.
            _webViewReady = true;
            _webView.CoreWebView2.Navigate("https://caltefen.local/viewer/index.html");
        }
        catch (Exception exception)
        {
            _webViewReady = false;
            _viewerShellReady.TrySetResult(false);
            _viewerMessage.Text =
                "Die PDF-Anzeige konnte nicht gestartet werden.\n\n" +
                "Installieren oder reparieren Sie Microsoft Edge WebView2 Runtime.\n\n" +
                exception.Message;
            _viewerMessage.BringToFront();
            SetStatus("PDF-Anzeige nicht verfügbar.");
        }
    }

    /// <summary>
    /// First fails any pending merge load and print preparation with an IOException, so that
    /// callers waiting on them stop instead of hitting their timeouts.
    /// </summary>
    private void WebViewOnProcessFailed(
        object? sender,
        CoreWebView2ProcessFailedEventArgs eventArgs)
    {
        _pendingMergeViewerLoad?.TrySetException(
            new IOException("Die PDF-Anzeige wurde während des Zusammenführens beendet."));
        _printUiOpen = false;
        _pendingPrintPreparation?.TrySetException(
            new IOException("Die PDF-Anzeige wurde während der Druckvorbereitung beendet."));
        switch (eventArgs.ProcessFailedKind)
        {
            // After the browser process exits, the control cannot continue; the user is asked to
            // restart the app.
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                _viewerDocumentReady = false;
                _viewerMessage.Text =
                    "Die PDF-Anzeige wurde unerwartet beendet.\n\n" +
                    "Ihre Originaldatei bleibt unverändert. " +
                    "Bitte calteFen vollständig beenden und erneut öffnen.";
                _viewerMessage.BringToFront();
                SetStatus("PDF-Anzeige wurde beendet.");
                UpdateCommandState();
                break;
            // After a renderer crash or hang, the viewer page is loaded again.
            // _recoverViewerAfterFailure signals that the document should be restored afterwards.
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                _viewerDocumentReady = false;
                _recoverViewerAfterFailure = true;
                SetStatus("PDF-Anzeige wird automatisch neu gestartet …");
                UpdateCommandState();
                // The navigation is posted instead of run inside the failure event handler.
                BeginInvoke(() => _webView.CoreWebView2.Navigate("https://caltefen.local/viewer/index.html"));
                break;
        }
    }

    private async Task OpenFromDialogAsync()
    {
        // Nothing opens while another operation runs or if the user keeps unsaved changes.
        if (IsInteractionBlocked || !await ConfirmDiscardChangesAsync())
            return;

        using var dialog = new OpenFileDialog
        {
            Title = "PDF öffnen",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
            await OpenFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Only one run drains the queue at a time. Paths added during a run are picked up by the while
    /// loop.
    /// </summary>
    private async Task ProcessExternalOpenQueueAsync()
    {
        if (_processingExternalOpenQueue)
            return;

        _processingExternalOpenQueue = true;
        try
        {
            while (_externalOpenQueue.Count > 0 && !IsDisposed)
            {
                // Polls every 50 ms until the current operation ends, so queued opens never
                // interrupt it.
                while (IsInteractionBlocked && !IsDisposed)
                    await Task.Delay(50);
                if (IsDisposed)
                    return;

                var path = _externalOpenQueue.Dequeue();
                // A path is dropped without opening if the user declines to discard changes.
                if (await ConfirmDiscardChangesAsync())
                    await OpenFileAsync(path);
            }
        }
        finally
        {
            _processingExternalOpenQueue = false;
        }
    }

    private async Task ShowPrintPreviewAsync()
    {
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace == null)
            return;

        // Print preparation is shown as busy, but the busy state ends before the print UI appears
        // so that the UI can be used.
        SetBusy(true, "Druckvorschau wird vorbereitet …");
        try
        {
            var preparation = await RequestPrintPreparationAsync();
            // Set before ShowPrintUI and reset if showing it throws.
            _printUiOpen = true;
            SetBusy(false);
            try
            {
                _webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
            catch
            {
                _printUiOpen = false;
                throw;
            }
            // Example: 1 gives "1 Seite", 3 gives "3 Seiten".
            SetStatus($"Druckvorschau für {preparation.RenderedPages} " +
                      $"{(preparation.RenderedPages == 1 ? "Seite" : "Seiten")} geöffnet.");
        }
        catch (Exception exception)
        {
            _printUiOpen = false;
            // The print document is cleaned up here only on error; on success it stays in place
            // for the open print UI.
            await CleanupPrintDocumentAsync();
            ShowPrintError("Die Druckvorschau konnte nicht geöffnet werden.", exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task PrintWithClassicDialogAsync()
    {
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace == null)
            return;

        SetBusy(true, "Druckauswahl wird geöffnet …");
        try
        {
            var pageCount = _workspace.PageCount;
            // The dialog limits the page range to 1..pageCount and starts with all pages and one
            // copy.
            var printerSettings = new PrinterSettings
            {
                MinimumPage = 1,
                MaximumPage = pageCount,
                FromPage = 1,
                ToPage = pageCount,
                Copies = 1,
                PrintRange = PrintRange.AllPages
            };
            using var dialog = new PrintDialog
            {
                PrinterSettings = printerSettings,
                AllowCurrentPage = false,
                AllowPrintToFile = false,
                AllowSelection = false,
                AllowSomePages = true,
                ShowHelp = false,
                ShowNetwork = true,
                UseEXDialog = false
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatus("Drucken abgebrochen.");
                return;
            }

            // The dialog's choices are read before any preparation, so cancelling costs no viewer
            // work.
            var options = ClassicPrintSettingsMapper.Create(dialog.PrinterSettings, pageCount);
            SetStatus("PDF wird für den Druck vorbereitet …");
            var preparation = await RequestPrintPreparationAsync();
            var settings = CreateBasePrintSettings(preparation);
            ClassicPrintSettingsMapper.Apply(settings, options);
            SetStatus("PDF wird an „" + options.PrinterName + "“ gesendet …");
            // The first branch is the only success; an unavailable printer and every other status
            // become errors that are shown below.
            var status = await _webView.CoreWebView2.PrintAsync(settings);
            switch (status)
            {
                case CoreWebView2PrintStatus.Succeeded:
                    SetStatus("Druckauftrag an „" + options.PrinterName + "“ gesendet.");
                    break;
                case CoreWebView2PrintStatus.PrinterUnavailable:
                    throw new InvalidOperationException(
                        "Der ausgewählte Drucker „" + options.PrinterName + "“ ist nicht verfügbar.");
                default:
                    throw new InvalidOperationException(
                        "Windows konnte den Druckauftrag nicht ausführen.");
            }
        }
        catch (Exception exception)
        {
            ShowPrintError("Die PDF konnte nicht gedruckt werden.", exception);
        }
        finally
        {
            // Always cleaned up, because PrintAsync has finished or failed by now.
            await CleanupPrintDocumentAsync();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only one preparation may be pending at a time. The viewer script receives a fresh token and
    /// the method waits up to 3 minutes for the matching result.
    /// </summary>
    private async Task<PrintPreparationInfo> RequestPrintPreparationAsync()
    {
        if (!_viewerDocumentReady || _workspace == null)
            throw new InvalidOperationException("Die PDF ist noch nicht vollständig geladen.");
        if (_pendingPrintPreparation != null)
            throw new InvalidOperationException("Die Druckvorschau wird bereits vorbereitet.");

        // Format "N" gives 32 hex digits with no hyphens.
        var token = Guid.NewGuid().ToString("N");
        _pendingPrintPreparationToken = token;
        // With RunContinuationsAsynchronously, whoever completes the source does not run this
        // method's continuation inline.
        _pendingPrintPreparation = new TaskCompletionSource<PrintPreparationInfo>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // The token is JSON-serialized so it becomes a valid JavaScript string literal. The
            // script evaluates to true only if the viewer function exists.
            var result = await _webView.ExecuteScriptAsync(
                $"typeof window.caltefenPreparePrint === \"function\" ? (" +
                $"window.caltefenPreparePrint({JsonSerializer.Serialize(token)}), true" +
                $") : false;");
            // ExecuteScriptAsync returns the result as JSON, so success is the literal text true.
            if (!string.Equals(result, "true", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Die lokale Druckkomponente ist nicht verfügbar. Bitte installieren Sie calteFen erneut.");
            return await _pendingPrintPreparation.Task.WaitAsync(TimeSpan.FromMinutes(3));
        }
        catch (TimeoutException exception)
        {
            // The timeout is turned into an IOException so callers handle it like other viewer
            // failures.
            throw new IOException("Die vollständige Druckansicht wurde nicht rechtzeitig erstellt.", exception);
        }
        finally
        {
            // Both fields are cleared on every exit path, so a new preparation can start even
            // after an error or timeout.
            _pendingPrintPreparation = null;
            _pendingPrintPreparationToken = null;
        }
    }

    /// <summary>
    /// Zero margins, scale 1 and printed backgrounds keep the rendered pages at their own size.
    /// </summary>
    private CoreWebView2PrintSettings CreateBasePrintSettings(PrintPreparationInfo? preparation = null)
    {
        var settings = _webView.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ShouldPrintSelectionOnly = false;
        settings.MarginTop = 0;
        settings.MarginRight = 0;
        settings.MarginBottom = 0;
        settings.MarginLeft = 0;
        settings.ScaleFactor = 1;
        // The page size is used only when a preparation exists and both dimensions are positive;
        // otherwise the printer's default media applies.
        if (preparation is { PageWidthPoints: > 0, PageHeightPoints: > 0 } info)
        {
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            // PDF points are converted to inches at 72 per inch, for example 595 × 842 points
            // becomes about 8.26 × 11.69 inches.
            settings.PageWidth = info.PageWidthPoints / 72.0;
            settings.PageHeight = info.PageHeightPoints / 72.0;
        }
        return settings;
    }

    private async Task CleanupPrintDocumentAsync()
    {
        if (!_webViewReady || _webView.CoreWebView2 == null)
            return;
        try
        {
            // Optional chaining turns a missing cleanup function into a no-op, and any script
            // error is ignored.
            await _webView.ExecuteScriptAsync("window.caltefenCleanupPrint?.();");
        }
        catch
        {
        }
    }
}
