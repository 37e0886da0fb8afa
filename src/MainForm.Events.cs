/*
 * Turns messages from the WebView2-hosted viewer, window closing and file drops into changes to
 * the form's state, and runs the async open, append and recovery flows they start. The message
 * handler completes the pending task sources that other async code waits on: the shell-ready
 * signal, the merge load, the viewer close, print preparation and downloads. Most of these are
 * matched by a token, so only the request currently pending is completed. ShowMergeDocumentAsync
 * must create its pending load before the preview starts, because the viewer's later "loaded" or
 * "error" message is what completes or fails that wait.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CalteFen;

internal sealed partial class MainForm
{
    /// <summary>
    /// Parses the JSON message and branches on its "type" string; messages with no type or an
    /// unknown type are dropped. Page numbers arrive 1-based and are turned into 0-based indexes
    /// where the form stores them. The outer catch swallows every exception, including a GetInt32
    /// or GetBoolean call on a value of the wrong kind. Steps already run before such an exception
    /// stay applied.
    /// </summary>
    private void WebViewOnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        try
        {
            // The JsonDocument is disposed when the handler returns, so no JsonElement from it
            // should be kept beyond this call.
            using var document = JsonDocument.Parse(eventArgs.WebMessageAsJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            switch (typeElement.GetString())
            {
                case "viewer-ready":
                    // TrySetResult rather than SetResult, so a repeated viewer-ready message does
                    // not throw.
                    _viewerShellReady.TrySetResult(true);
                    WritePerformanceLog($"viewer_shell_ready_ms={_startupStopwatch.ElapsedMilliseconds}");
                    // Once a viewer failure has been recorded, the next shell-ready reopens the
                    // current document; the task is not awaited.
                    if (_recoverViewerAfterFailure)
                    {
                        _ = RecoverViewerDocumentAsync();
                    }

                    break;
                case "viewer-primary-pointer-down":
                    ClosePageContextMenu();
                    break;
                case "viewer-page-drag-state":
                    // A missing "active" property counts as false. The wheel hook is shared with
                    // the sidebar's own drag, so it is stopped only when neither drag is active.
                    _viewerPageDragActive = root.TryGetProperty("active", out var activeElement) && activeElement.GetBoolean();
                    if (_viewerPageDragActive)
                    {
                        EnsureDragMouseWheelHook();
                    }
                    else if (!_pageDragActive)
                    {
                        StopDragMouseWheelHook();
                    }

                    break;
                case "view-mode":
                    if (root.TryGetProperty("tileMode", out var tileModeElement))
                    {
                        var tileView = tileModeElement.GetBoolean();
                        // The status changes only on a real mode switch, so repeated view-mode
                        // messages leave the current status text alone.
                        if (_tileView != tileView)
                        {
                            _tileView = tileView;
                            SetStatus(tileView
                                ? "Gesamtübersicht aktiviert – Auswahlrahmen oder Strg+Klick markiert Seiten."
                                : "Fortlaufende Seitenansicht aktiviert.");
                        }
                    }

                    break;
                case "viewer-page-selection":
                    if (root.TryGetProperty("pages", out var pagesElement) &&
                        pagesElement.ValueKind == JsonValueKind.Array)
                    {
                        // The viewer's 1-based page numbers are passed through unchanged, because
                        // ApplyViewerPageSelection takes 1-based numbers (see how the restored
                        // selection is passed further down).
                        ApplyViewerPageSelection(pagesElement.EnumerateArray().Select(page => page.GetInt32()));
                    }

                    break;
                case "viewer-pdf-selection":
                    if (root.TryGetProperty("documents", out var documentsElement) &&
                        documentsElement.ValueKind == JsonValueKind.Array)
                    {
                        ApplyViewerPdfSelection(documentsElement.EnumerateArray().Select(document => document.GetInt32()));
                    }

                    break;
                case "viewer-page-context":
                    if (root.TryGetProperty("page", out var contextPageElement) &&
                        root.TryGetProperty("pages", out var contextPagesElement) &&
                        contextPagesElement.ValueKind == JsonValueKind.Array)
                    {
                        // The selection is applied before the target is recorded. The page and PDF
                        // targets exclude each other through -1. Example: page 3 gives
                        // _contextPageIndex 2, which is valid only while a workspace with at least
                        // 3 pages is loaded.
                        ApplyViewerPageSelection(contextPagesElement.EnumerateArray().Select(page => page.GetInt32()));
                        _contextPdfDocumentNumber = -1;
                        _contextPageIndex = contextPageElement.GetInt32() - 1;
                        _pageContextTargetValid = _workspace is not null &&
                            _contextPageIndex >= 0 &&
                            _contextPageIndex < _workspace.PageCount;
                        ShowViewerPageContextMenu(root);
                    }

                    break;
                case "viewer-pdf-context":
                    if (root.TryGetProperty("document", out var contextDocumentElement) &&
                        root.TryGetProperty("documents", out var contextDocumentsElement) &&
                        contextDocumentsElement.ValueKind == JsonValueKind.Array)
                    {
                        ApplyViewerPdfSelection(contextDocumentsElement.EnumerateArray().Select(document => document.GetInt32()));
                        _contextPageIndex = -1;
                        _contextPdfDocumentNumber = contextDocumentElement.GetInt32();
                        // A PDF target is valid only if its number is positive and at least one
                        // page of the workspace came from that source document.
                        _pageContextTargetValid = _workspace is not null &&
                                                  _contextPdfDocumentNumber > 0 &&
                                                  _workspace.Pages.Any(page => page.SourceDocumentNumber == _contextPdfDocumentNumber);
                        ShowViewerPageContextMenu(root);
                    }

                    break;
                case "viewer-page-drop":
                    if (root.TryGetProperty("pages", out var dragPagesElement) &&
                        dragPagesElement.ValueKind == JsonValueKind.Array &&
                        root.TryGetProperty("insertion", out var insertionElement) &&
                        root.TryGetProperty("targetPage", out var targetPageElement))
                    {
                        // Both the dragged pages and the target page become 0-based, while
                        // insertion is passed as sent. Example: pages [2,3] with targetPage 5 give
                        // sourceIndexes [1,2] and target 4.
                        var sourceIndexes = dragPagesElement.EnumerateArray()
                            .Select(page => page.GetInt32() - 1)
                            .ToArray();
                        _ = MoveViewerPagesAsync(sourceIndexes, insertionElement.GetInt32(), targetPageElement.GetInt32() - 1);
                    }

                    break;
                case "viewer-pages-new-document":
                    if (root.TryGetProperty("pages", out var extractPagesElement) &&
                        extractPagesElement.ValueKind == JsonValueKind.Array)
                    {
                        var pageIndexes = extractPagesElement.EnumerateArray()
                            .Select(page => page.GetInt32() - 1)
                            .ToArray();
                        // Page numbers become 0-based indexes; the new-document task is not
                        // awaited.
                        _ = CreateViewerDocumentAsync(pageIndexes);
                    }

                    break;
                case "loaded":
                    // A fresh load ends any drag the viewer had in progress, so the viewer drag
                    // flag and, if unused by the sidebar, the wheel hook are reset.
                    _viewerPageDragActive = false;
                    if (!_pageDragActive)
                    {
                        StopDragMouseWheelHook();
                    }

                    _viewerLogicalOrder = Array.Empty<int>();
                    if (_workspace is not null &&
                        root.TryGetProperty("pages", out var renderedPagesElement))
                    {
                        var renderedPageCount = renderedPagesElement.GetInt32();
                        // While a merge load is pending, the rendered page count must equal the
                        // workspace's. On a mismatch the wait fails and the handler leaves before
                        // _viewerDocumentReady is set, so the viewer stays marked as not ready.
                        if (_pendingMergeViewerLoad is not null &&
                            renderedPageCount != _workspace.PageCount)
                        {
                            _pendingMergeViewerLoad.TrySetException(new InvalidDataException(
                                "Die Gesamt-PDF wurde mit einer unerwarteten Seitenzahl geladen."));
                            break;
                        }

                        // Outside a merge load, the workspace adopts whatever page count the
                        // viewer rendered.
                        _workspace.InitializePageCount(renderedPageCount);
                        // Without a "page" property the sidebar is positioned on the first page.
                        var visiblePageIndex = root.TryGetProperty("page", out var pageElement)
                            ? pageElement.GetInt32() - 1
                            : 0;
                        RefreshPageList(visiblePageIndex);
                        // The pending selection is held as 0-based indexes and cleared once used.
                        // It is converted back to 1-based numbers for ApplyViewerPageSelection; an
                        // empty array is left in place.
                        var restoredSelection = _pendingViewerPageSelection;
                        if (restoredSelection is not null && restoredSelection.Length > 0)
                        {
                            _pendingViewerPageSelection = null;
                            ApplyViewerPageSelection(restoredSelection.Select(index => index + 1));
                        }
                    }

                    _viewerDocumentReady = true;
                    _retainViewerSidebarDropPreview = false;
                    ClearViewerSidebarDropPreview(force: true);
                    // The presentation sync task is stored so other code can await it instead of
                    // this handler.
                    _viewerPresentationReady = SyncViewerPresentationAsync();
                    if (_documentOpenStopwatch is not null)
                    {
                        WritePerformanceLog($"document_loaded_ms={_documentOpenStopwatch.ElapsedMilliseconds}");
                        _documentOpenStopwatch = null;
                    }

                    UpdateCommandState();
                    SetStatus("PDF geladen – zum Schreiben an einer freien Stelle doppelklicken.");
                    // The merge wait is completed last, after readiness, command state and status
                    // are updated, so code resumed by it sees the finished state.
                    _pendingMergeViewerLoad?.TrySetResult(true);
                    break;
                case "dirty":
                    _viewerHasEdits = true;
                    // The workspace is marked dirty only if one exists, but _viewerHasEdits is set
                    // either way.
                    _workspace?.MarkDirty();
                    UpdateTitle();
                    SetStatus("PDF geändert – noch nicht gespeichert.");
                    break;
                case "document-closed":
                    _viewerPageDragActive = false;
                    if (!_pageDragActive)
                    {
                        StopDragMouseWheelHook();
                    }

                    // Only a close message carrying the token of the current close request
                    // completes it (ordinal comparison), so a stale confirmation from an earlier
                    // close is ignored.
                    if (root.TryGetProperty("token", out var closedTokenElement) &&
                        string.Equals(closedTokenElement.GetString(), _pendingViewerCloseToken, StringComparison.Ordinal))
                    {
                        _pendingViewerClose?.TrySetResult(true);
                    }

                    break;
                case "document-close-error":
                    if (root.TryGetProperty("token", out var closeErrorTokenElement) &&
                        string.Equals(closeErrorTokenElement.GetString(), _pendingViewerCloseToken, StringComparison.Ordinal))
                    {
                        // The viewer's message text is used when present, otherwise a fixed German
                        // fallback.
                        var closeMessage = root.TryGetProperty("message", out var messageElement)
                            ? messageElement.GetString()
                            : "Die PDF konnte nicht geschlossen werden.";
                        _pendingViewerClose?.TrySetException(new IOException(closeMessage));
                    }

                    break;
                case "shortcut":
                    if (root.TryGetProperty("key", out var keyElement))
                    {
                        // Shortcut keys are reported by the viewer as strings; unknown keys do
                        // nothing, and each started task is not awaited.
                        switch (keyElement.GetString())
                        {
                            case "o":
                                _ = OpenFromDialogAsync();
                                break;
                            case "s":
                                _ = SaveAsync();
                                break;
                            case "saveAs":
                                _ = SaveAsAsync();
                                break;
                            case "p":
                                _ = ShowPrintPreviewAsync();
                                break;
                            case "delete":
                                // Delete is acted on only while the web view holds focus.
                                if (_webView.ContainsFocus)
                                {
                                    _ = DeleteSelectedAsync();
                                }

                                break;
                        }
                    }

                    break;
                case "page":
                    if (root.TryGetProperty("page", out var visiblePageElement))
                    {
                        var index = visiblePageElement.GetInt32() - 1;
                        // The sidebar follows the visible page only in continuous view, only for
                        // an index inside the list, and only if it is not already selected.
                        if (!_tileView && index >= 0 && index < _pageList.Items.Count &&
                            _pageList.SelectedIndex != index)
                        {
                            // The flag marks the selection change as coming from the viewer while
                            // it happens; the finally clears it even if SetSelected throws.
                            _suppressPageNavigation = true;
                            try
                            {
                                _pageList.ClearSelected();
                                _pageList.SetSelected(index, true);
                            }
                            finally
                            {
                                _suppressPageNavigation = false;
                            }
                        }
                    }

                    break;
                case "print-progress":
                    // Progress is shown only for the print preparation currently pending, matched
                    // by token.
                    if (root.TryGetProperty("token", out var progressTokenElement) &&
                        string.Equals(progressTokenElement.GetString(), _pendingPrintPreparationToken, StringComparison.Ordinal) &&
                        root.TryGetProperty("current", out var currentElement) &&
                        root.TryGetProperty("total", out var totalElement))
                    {
                        SetStatus($"Druckvorschau wird vorbereitet: {currentElement.GetInt32()} von {totalElement.GetInt32()} Seiten …");
                    }

                    break;
                case "print-ready":
                    if (!root.TryGetProperty("token", out var readyTokenElement) ||
                        !string.Equals(readyTokenElement.GetString(), _pendingPrintPreparationToken, StringComparison.Ordinal))
                    {
                        break;
                    }

                    // Missing counts or sizes default to 0, which then fail the check below. A
                    // missing equalPageSizes counts as true, but a present one is true only for a
                    // JSON true.
                    var pageCount = root.TryGetProperty("pages", out var printPagesElement)
                        ? printPagesElement.GetInt32()
                        : 0;
                    var renderedPages = root.TryGetProperty("renderedPages", out var renderedElement)
                        ? renderedElement.GetInt32()
                        : 0;
                    var pageWidthPoints = root.TryGetProperty("pageWidthPoints", out var widthElement)
                        ? widthElement.GetDouble()
                        : 0d;
                    var pageHeightPoints = root.TryGetProperty("pageHeightPoints", out var heightElement)
                        ? heightElement.GetDouble()
                        : 0d;
                    var equalPageSizes = !root.TryGetProperty("equalPageSizes", out var equalPageSizesElement) ||
                        equalPageSizesElement.ValueKind == JsonValueKind.True;
                    // Every page must have been rendered with a positive size. Example: pages 10
                    // with renderedPages 9 fails the preparation with an IOException.
                    if (pageCount < 1 || renderedPages != pageCount ||
                        pageWidthPoints <= 0 || pageHeightPoints <= 0)
                    {
                        _pendingPrintPreparation?.TrySetException(
                            new IOException("Nicht alle PDF-Seiten konnten für den Druck vorbereitet werden."));
                        break;
                    }

                    _pendingPrintPreparation?.TrySetResult(
                        new PrintPreparationInfo(
                            pageCount,
                            renderedPages,
                            pageWidthPoints,
                            pageHeightPoints,
                            equalPageSizes));
                    break;
                case "print-closed":
                    // Acts only while the print UI is marked open, so a duplicate print-closed
                    // does nothing. Closing it then lets a deferred background close and queued
                    // external opens proceed.
                    if (_printUiOpen)
                    {
                        _printUiOpen = false;
                        UpdateCommandState();
                        SetStatus("Druckvorschau geschlossen.");
                        TryRunPendingBackgroundClose();
                        _ = ProcessExternalOpenQueueAsync();
                    }

                    break;
                case "print-error":
                    // Token match as for print progress; a matching error fails the pending
                    // preparation with the viewer's message or the fallback.
                    if (root.TryGetProperty("token", out var errorTokenElement) &&
                        string.Equals(errorTokenElement.GetString(), _pendingPrintPreparationToken, StringComparison.Ordinal))
                    {
                        var printMessage = root.TryGetProperty("message", out var printMessageElement)
                            ? printMessageElement.GetString()
                            : "Die Druckansicht konnte nicht erstellt werden.";
                        _pendingPrintPreparation?.TrySetException(new IOException(printMessage));
                    }

                    break;
                case "download-error":
                    // Fails only the download whose token matches the current pending one.
                    if (root.TryGetProperty("token", out var downloadTokenElement) &&
                        string.Equals(downloadTokenElement.GetString(), _pendingDownloadToken, StringComparison.Ordinal))
                    {
                        var message = root.TryGetProperty("message", out var downloadMessageElement)
                            ? downloadMessageElement.GetString()
                            : "Die PDF-Daten konnten nicht erstellt werden.";
                        _pendingDownload?.TrySetException(new IOException(message));
                    }

                    break;
                case "error":
                    // A viewer error marks the document as not ready and also fails a pending
                    // merge load, so ShowMergeDocumentAsync stops waiting at once rather than
                    // after its timeout.
                    _viewerDocumentReady = false;
                    _retainViewerSidebarDropPreview = false;
                    ClearViewerSidebarDropPreview(force: true);
                    var errorMessage = root.TryGetProperty("message", out var errorElement)
                        ? errorElement.GetString()
                        : "Unbekannter Fehler";
                    _pendingMergeViewerLoad?.TrySetException(new IOException(errorMessage));
                    SetStatus($"PDF-Anzeige: {errorMessage}");
                    UpdateCommandState();
                    break;
            }
        }
        catch
        {
            // Ignore malformed messages from the viewer.
        }
    }

    /// <summary>
    /// The flag is cleared first, so a later shell-ready does not start recovery again. Without a
    /// preview file and document URL, only the status is updated.
    /// </summary>
    private async Task RecoverViewerDocumentAsync()
    {
        _recoverViewerAfterFailure = false;
        if (string.IsNullOrWhiteSpace(_currentPreviewPath) ||
            string.IsNullOrWhiteSpace(_currentDocumentUrl) ||
            !File.Exists(_currentPreviewPath))
        {
            SetStatus("PDF-Anzeige ist wieder bereit.");
            return;
        }

        try
        {
            // With no selection, SelectedIndex is -1, and Math.Max turns that into index 0, i.e.
            // page 1 in the script call.
            var selectedPage = Math.Max(0, _pageList.SelectedIndex);
            // Serializing the URL yields a quoted, escaped JSON string literal that can be
            // embedded directly in the script text.
            var openArguments = JsonSerializer.Serialize(_currentDocumentUrl);
            await _webView.ExecuteScriptAsync(
                $"window.caltefenOpen({openArguments}, {selectedPage + 1});");
        }
        catch (Exception exception)
        {
            _viewerMessage.Text = "Die PDF-Anzeige konnte nicht wiederhergestellt werden.\n\n" + exception.Message;
            _viewerMessage.BringToFront();
            SetStatus("PDF-Anzeige konnte nicht wiederhergestellt werden.");
        }
    }

    /// <summary>
    /// Downloads are accepted only while one is pending with a target path. Any other download is
    /// cancelled and marked handled, which suppresses the default download UI.
    /// </summary>
    private void WebViewOnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs eventArgs)
    {
        if (_pendingDownload is null || string.IsNullOrWhiteSpace(_pendingDownloadPath))
        {
            eventArgs.Cancel = true;
            eventArgs.Handled = true;
            return;
        }

        // An existing file at the target path is deleted first, so the download is written to
        // exactly that path.
        TryDelete(_pendingDownloadPath);
        eventArgs.ResultFilePath = _pendingDownloadPath;
        eventArgs.Handled = true;
        var operation = eventArgs.DownloadOperation;
        // The handler variable is declared before the lambda so the lambda can unsubscribe itself
        // when the download reaches Completed or Interrupted.
        EventHandler<object>? stateChangedHandler = null;
        stateChangedHandler = (_, _) =>
        {
            switch (operation.State)
            {
                case CoreWebView2DownloadState.Completed:
                    operation.StateChanged -= stateChangedHandler!;
                    _pendingDownload?.TrySetResult(operation.ResultFilePath);
                    break;
                case CoreWebView2DownloadState.Interrupted:
                    operation.StateChanged -= stateChangedHandler!;
                    _pendingDownload?.TrySetException(new IOException(
                        $"Die PDF-Daten konnten nicht geschrieben werden ({operation.InterruptReason})."));
                    break;
            }
        };
        operation.StateChanged += stateChangedHandler;
        // The handler runs once straight after subscribing, so a download that already finished
        // before the subscription still completes the pending task.
        stateChangedHandler(operation, EventArgs.Empty);
    }

    /// <summary>
    /// The handler is async void, and WinForms reads eventArgs.Cancel when it returns at the first
    /// await. That is why every branch that must stop the close sets Cancel before awaiting.
    /// </summary>
    private async void MainFormOnFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        // Task Manager and Windows shutdown always close the window, and the exit is recorded as
        // requested.
        if (eventArgs.CloseReason is CloseReason.TaskManagerClosing or CloseReason.WindowsShutDown)
        {
            _exitRequested = true;
            return;
        }

        // A user close without an explicit exit request becomes closing the document and hiding
        // the window. The real close is cancelled, and a second click while this runs is ignored.
        if (eventArgs.CloseReason == CloseReason.UserClosing && !_exitRequested && !_closeAfterSuccessfulSave)
        {
            eventArgs.Cancel = true;
            if (_backgroundDocumentCloseInProgress)
            {
                return;
            }

            // While an action blocks interaction, the close is only recorded for later.
            if (IsInteractionBlocked)
            {
                _backgroundCloseRequested = true;
                SetStatus("Schließen vorgemerkt – die laufende Aktion wird noch beendet.");
                return;
            }

            _backgroundCloseRequested = false;
            _backgroundDocumentCloseInProgress = true;
            try
            {
                // Returning false leaves the document and the window as they are.
                var saveChanges = await ConfirmSaveChangesAsync("Die aktuelle PDF enthält ungespeicherte Änderungen.\n\nVor dem Schließen speichern?");
                if (!saveChanges)
                {
                    return;
                }

                SetBusy(true, "PDF wird vollständig geschlossen …");
                await UnloadCurrentDocumentAsync();
                HideInBackground();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    "Die PDF konnte nicht vollständig geschlossen werden.\n\n" + exception.Message,
                    AppTitle + " – Schließen nicht möglich",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                SetBusy(false);
                _backgroundDocumentCloseInProgress = false;
            }

            return;
        }

        // A close that arrives with this flag set goes through without asking again.
        if (_closeAfterSuccessfulSave)
        {
            return;
        }

        // For other close reasons, a close while an action is running is refused and the exit
        // request withdrawn.
        if (IsInteractionBlocked)
        {
            eventArgs.Cancel = true;
            _exitRequested = false;
            return;
        }

        var workspace = _workspace;
        if (workspace is null || !workspace.IsDirty)
        {
            return;
        }

        // Cancel aborts the exit and No closes without saving. Yes cancels this close, sets
        // _closeAfterSuccessfulSave and starts the save; a later close then passes the check
        // above.
        var result = MessageBox.Show(
            this,
            "Die PDF enthält ungespeicherte Änderungen.\n\nVor dem Beenden speichern?",
            AppTitle,
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Warning);
        if (result == DialogResult.Cancel)
        {
            eventArgs.Cancel = true;
            _exitRequested = false;
            return;
        }

        if (result == DialogResult.No)
        {
            return;
        }

        eventArgs.Cancel = true;
        _closeAfterSuccessfulSave = true;
        await SaveAsync();
    }

    private void MainFormOnDragEnter(object? sender, DragEventArgs eventArgs)
    {
        // Copy is offered only when no action is running, the source allows copying, and every
        // dropped file is a PDF.
        eventArgs.Effect = !IsInteractionBlocked && eventArgs.AllowedEffect.HasFlag(DragDropEffects.Copy) &&
            TryGetDroppedPdfs(eventArgs.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async Task MainFormOnDragDropAsync(DragEventArgs eventArgs)
    {
        if (IsInteractionBlocked || !eventArgs.AllowedEffect.HasFlag(DragDropEffects.Copy) ||
            !TryGetDroppedPdfs(eventArgs.Data, out var files))
        {
            return;
        }

        // Several PDFs dropped onto an open document are appended to it. One PDF, or any drop with
        // no document open, replaces the document after the discard check.
        if (files.Length > 1 && _workspace is not null)
        {
            await AppendPdfsAsync(files);
        }
        else if (await ConfirmDiscardChangesAsync())
        {
            await OpenDroppedPdfsAsync(files);
        }
    }

    private async Task OpenDroppedPdfsAsync(string[] files)
    {
        // A single file goes through the normal open path.
        if (files.Length == 1)
        {
            await OpenFileAsync(files[0]);
            return;
        }

        // Several files are opened together only while nothing else runs and no workspace is
        // loaded.
        if (IsInteractionBlocked || _workspace is not null)
        {
            return;
        }

        SetBusy(true, "PDFs werden zusammen geöffnet …");
        try
        {
            // The first file is opened and the rest appended to it on a worker thread; no page
            // origins are passed. The result is shown starting at page index 0.
            var combined = await Task.Run(() => PdfMerge.Append(PdfWorkspace.Open(files[0]).BuildPdf(),
                files.Skip(1).ToArray(), files[0], null));
            await ShowMergeDocumentAsync(combined, 0, combined.BuildPdf());
            UpdateTitle();
            SetStatus($"{files.Length} PDFs mit {combined.PageCount} Seiten geöffnet – noch nicht gespeichert.");
        }
        catch (Exception exception)
        {
            // A merge that was partly shown is unloaded. If unloading fails too, the viewer is
            // marked not ready and asks the user to reopen the files.
            if (_workspace is not null)
            {
                try
                {
                    await UnloadCurrentDocumentAsync();
                }
                catch
                {
                    _viewerDocumentReady = false;
                    _viewerMessage.Text = "Die PDF-Anzeige konnte nicht geladen werden. Bitte öffnen Sie die Dateien erneut.";
                    _viewerMessage.BringToFront();
                }
            }

            SetStatus("PDFs nicht gemeinsam geöffnet – Originaldateien bleiben unverändert.");
            // When the test hook is set it receives the exception instead of the message box
            // appearing.
            if (MergeErrorForTest is not null)
            {
                MergeErrorForTest(exception);
            }
            else
            {
                MessageBox.Show(
                    this,
                    "Die PDFs konnten nicht gemeinsam geöffnet werden.\n\n" + exception.Message,
                    AppTitle + " – PDFs öffnen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The whole drop is rejected if any path is blank or lacks a ".pdf" extension
    /// (case-insensitive). On success a copy of the path array is returned; on failure the output
    /// is empty.
    /// </summary>
    private static bool TryGetDroppedPdfs(IDataObject? data, out string[] filePaths)
    {
        filePaths = Array.Empty<string>();
        if (data?.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0 ||
            files.Any(path => string.IsNullOrWhiteSpace(path) ||
                !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        filePaths = files.ToArray();
        return true;
    }

    private async Task AppendPdfsAsync(string[] filePaths)
    {
        // Appending requires a loaded workspace and a viewer that reports its document as ready.
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace is null)
        {
            return;
        }

        var previous = _workspace;
        var selectedPage = Math.Max(0, _pageList.SelectedIndex);
        var viewerWasEnabled = _webView.Enabled;
        var sidebarWasEnabled = _pageList.Enabled;
        SetBusy(true, "PDFs werden angehängt …");
        _pageList.Enabled = false;
        try
        {
            _webView.Enabled = false;
            SetStatus("PDFs werden zusammengeführt …");
            // The PDF is captured from the viewer, so edits not yet saved are part of the merge.
            // The previous page origins are passed so the existing pages keep their source
            // information.
            var currentPdf = await CaptureViewerPdfAsync();
            var previousViewerEdits = _viewerHasEdits;
            var pageOrigins = previous.Pages.ToArray();
            var combined = await Task.Run(() => PdfMerge.Append(currentPdf, filePaths, previous.FilePath, pageOrigins));
            try
            {
                // The merged document is shown at the first appended page. Example: 5 pages plus 3
                // appended show index 5, and the status reports 3 pages.
                await ShowMergeDocumentAsync(combined, previous.PageCount, combined.BuildPdf());
            }
            catch (Exception displayError)
            {
                try
                {
                    // On a display failure the previous workspace is shown again from the captured
                    // bytes, and its edit flag is restored.
                    await ShowMergeDocumentAsync(previous, selectedPage, currentPdf);
                    _viewerHasEdits = previousViewerEdits;
                }
                catch
                {
                    // If even that fails, the old workspace reference and edit flag are kept, but
                    // the viewer is marked not ready with a warning.
                    _workspace = previous;
                    _viewerHasEdits = previousViewerEdits;
                    _viewerDocumentReady = false;
                    _viewerMessage.Text = "Die PDF-Anzeige konnte nicht wiederhergestellt werden.\n\nDie Originaldateien wurden nicht verändert. Ihre vorherigen Eingaben liegen noch in der lokalen Vorschau; bitte calteFen nicht schließen.";
                    _viewerMessage.BringToFront();
                }
                UpdateTitle();
                // The display error is rethrown as an IOException, so the outer catch reports it
                // like any other merge failure.
                throw new IOException("Die angehängten Seiten konnten nicht angezeigt werden. Die Originaldateien wurden nicht verändert.", displayError);
            }
            UpdateTitle();
            SetStatus($"{combined.PageCount - previous.PageCount} Seiten angehängt – noch nicht gespeichert.");
        }
        catch (Exception exception)
        {
            SetStatus("Zusammenführen nicht abgeschlossen – Originaldateien bleiben unverändert.");
            if (MergeErrorForTest is not null)
            {
                MergeErrorForTest(exception);
            }
            else
            {
                MessageBox.Show(
                    this,
                    "Die PDFs konnten nicht hinzugefügt werden.\n\n" + exception.Message,
                    AppTitle + " – Zusammenführen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        finally
        {
            // The enabled states saved before the append are restored, rather than always
            // re-enabling both controls.
            _webView.Enabled = viewerWasEnabled;
            _pageList.Enabled = sidebarWasEnabled;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Creates the pending load before the preview starts, so the viewer's "loaded" or "error"
    /// message completes or fails it. Waits up to 45 seconds, and WaitAsync throws TimeoutException
    /// when that time runs out. RunContinuationsAsynchronously keeps the resumed code from running
    /// inside the message handler's TrySetResult call.
    /// </summary>
    private async Task ShowMergeDocumentAsync(PdfWorkspace workspace, int page, byte[] snapshot)
    {
        _pendingMergeViewerLoad = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _workspace = workspace;
            _viewerDocumentReady = false;
            RefreshPageList(page);
            await ShowPreviewAsync(snapshot, page);
            await _pendingMergeViewerLoad.Task.WaitAsync(TimeSpan.FromSeconds(45));
        }
        finally
        {
            // Cleared in every case, so later "loaded" messages do not check the page count or
            // complete a finished wait.
            _pendingMergeViewerLoad = null;
        }
    }
}
