/*
 * Manages the open PDF in the main window: opening it, unloading it, saving, exporting page
 * subsets and applying page edits. Opening unloads any current document, parses the new file on
 * the thread pool and shows the original file. Every page edit runs through ApplyPageEditAsync. It
 * first folds unapplied viewer edits back into the workspace, then applies the edit. Finally it
 * either lets the viewer script rearrange its loaded pages or rebuilds the whole PDF as a new
 * preview. Viewer close and download requests each carry a fresh token and await a
 * TaskCompletionSource with a timeout, and only one of each may be pending at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CalteFen;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows the failure message with the exception text appended, then updates the status line;
    /// the exception is not rethrown.
    /// </summary>
    private void ShowPrintError(string message, Exception exception)
    {
        MessageBox.Show(
            this,
            message + "\n\n" + exception.Message,
            "calteFen – Drucken nicht möglich",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        SetStatus("Drucken fehlgeschlagen.");
    }

    /// <summary>
    /// Unloading first makes the viewer release the old file and empties the preview cache before
    /// the new file loads. Any failure, including one from unloading, goes to ShowOpenError, and
    /// the finally block always clears the busy state.
    /// </summary>
    private async Task OpenFileAsync(string filePath)
    {
        SetBusy(true, "PDF wird geöffnet …");
        try
        {
            if (_workspace is not null || _currentPreviewPath is not null) await UnloadCurrentDocumentAsync();
            // Started after unloading, which resets it to null, so it times only the loading and
            // display of the new file.
            _documentOpenStopwatch = Stopwatch.StartNew();
            var opened = await Task.Run(() => PdfWorkspace.OpenForDisplay(filePath));
            await DisplayWorkspaceAsync(opened);
        }
        catch (Exception exception) { ShowOpenError(exception); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Shows the original file at page 0 rather than a rebuilt preview, since nothing has been
    /// edited yet.
    /// </summary>
    private async Task DisplayWorkspaceAsync(PdfWorkspace workspace)
    {
        _workspace = workspace;
        RefreshPageList(0);
        await ShowOriginalFileAsync(workspace.FilePath, 0);
        SetStatus(workspace.FileName + " geöffnet.");
        UpdateTitle();
    }

    private async Task UnloadCurrentDocumentAsync()
    {
        // Flags are cleared and commands refreshed before the first await, so the UI cannot start
        // actions on the closing document while this method yields.
        _viewerDocumentReady = false; _viewerHasEdits = false; _recoverViewerAfterFailure = false; _documentOpenStopwatch = null;
        UpdateCommandState();
        // The close request is sent only when WebView2 is initialized; otherwise only the local
        // state is cleared.
        if (_webViewReady && _webView.CoreWebView2 is not null) await CloseViewerDocumentAsync();
        _workspace = null;
        _pageList.Items.Clear();
        _pageStatusLabel.Text = "Keine PDF";
        _currentDocumentUrl = null;
        _currentPreviewPath = null;
        // Runs after the viewer has closed its document, because an open file may not be
        // deletable. If this throws, the message and status below are not set and the exception
        // reaches the caller.
        await DeleteDocumentPreviewFilesAsync();
        _viewerMessage.Text = "Keine PDF geöffnet.\n\ncalteFen ist für das nächste Dokument bereit.";
        _viewerMessage.BringToFront();
        SetStatus("PDF vollständig geschlossen – calteFen bleibt im Hintergrund bereit.");
        UpdateTitle();
    }

    /// <summary>
    /// A second caller that arrives while a close is pending waits on the same task instead of
    /// sending another request.
    /// </summary>
    private async Task CloseViewerDocumentAsync()
    {
        if (_pendingViewerClose is not null)
        {
            // This wait lies outside the try below, so a TimeoutException here is not wrapped into
            // an IOException.
            await _pendingViewerClose.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return;
        }
        var token = Guid.NewGuid().ToString("N");
        _pendingViewerCloseToken = token;
        _pendingViewerClose = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // The script evaluates to false when the page function is absent. ExecuteScriptAsync
            // returns the result as JSON, so success arrives as the text "true".
            var script = "typeof window.caltefenCloseDocument === \"function\" ? (window.caltefenCloseDocument(" + JsonSerializer.Serialize(token) + "), true) : false;";
            var result = await _webView.ExecuteScriptAsync(script);
            if (!string.Equals(result, "true", StringComparison.Ordinal))
                throw new InvalidOperationException("Die lokale PDF-Anzeige konnte das Dokument nicht schließen.");
            // The script only starts the close. The reply completes _pendingViewerClose, and the
            // stored token matches that reply to this request.
            await _pendingViewerClose.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException exception)
        { throw new IOException("Die PDF-Anzeige hat das Dokument nicht rechtzeitig freigegeben.", exception); }
        finally
        {
            // Cleared even after a failure or timeout, so later calls do not wait on a stale task.
            _pendingViewerClose = null;
            _pendingViewerCloseToken = null;
        }
    }

    /// <summary>
    /// Each tracked file gets up to 20 delete attempts 50 ms apart, about one second in all, in
    /// case the viewer releases it late. ToArray lets entries be removed from _previewFiles inside
    /// the loop.
    /// </summary>
    private async Task DeleteDocumentPreviewFilesAsync()
    {
        foreach (var previewFile in _previewFiles.ToArray())
        {
            for (var attempt = 0; attempt < 20 && File.Exists(previewFile); attempt++)
            {
                if (TryDelete(previewFile)) break;
                await Task.Delay(50);
            }
            if (!File.Exists(previewFile)) _previewFiles.Remove(previewFile);
        }
        // Also fails when untracked .pdf files remain in the directory, so the cache must hold no
        // PDFs at all, not merely no tracked ones.
        var directoryFilesRemain = Directory.Exists(_previewDirectory)
            && Directory.EnumerateFiles(_previewDirectory, "*.pdf").Any();
        if (_previewFiles.Count > 0 || directoryFilesRemain)
            throw new IOException("Der temporäre Dokument-Cache konnte nicht vollständig gelöscht werden.");
    }

    /// <summary>
    /// When set, this replaces ShowDialog in SaveAsAsync and supplies the dialog result.
    /// </summary>
    internal Func<SaveFileDialog, DialogResult>? SaveAsDialogForTest { get; set; }

    /// <summary>
    /// When set, this replaces ShowDialog in ExportPagesAsync.
    /// </summary>
    internal Func<SaveFileDialog, DialogResult>? ExportDialogForTest { get; set; }

    private async Task SaveAsAsync()
    {
        // Save As needs a loaded workspace whose viewer document is ready; otherwise the call does
        // nothing.
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace is null) return;

        using var dialog = new SaveFileDialog
        {
            Title = "PDF speichern unter",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
            FileName = _workspace.FileName,
            InitialDirectory = Path.GetDirectoryName(_workspace.FilePath),
            RestoreDirectory = true
        };

        SetBusy(true, "Speicherort auswählen …");
        DialogResult result;
        // The finally block clears the busy state even if the dialog throws; SaveAsync sets its
        // own busy state.
        try { result = SaveAsDialogForTest?.Invoke(dialog) ?? dialog.ShowDialog(this); }
        finally { SetBusy(false); }
        if (result != DialogResult.OK)
        {
            SetStatus("Speichern unter abgebrochen – die PDF bleibt unverändert geöffnet.");
            return;
        }
        // The overwrite flag is whether the target already exists, and the dialog's
        // OverwritePrompt has already confirmed it.
        await SaveAsync(dialog.FileName, File.Exists(dialog.FileName));
    }

    /// <summary>
    /// Drops selected numbers that no longer occur after edits and orders the rest by first
    /// appearance in the pages. Example: page documents 1,1,2,3 and selection {3,5,1} give [1,3].
    /// </summary>
    private List<int> ValidSelectedPdfDocumentNumbers()
    {
        if (_workspace is null) return new List<int>();
        return _workspace.Pages
            .Select(page => page.SourceDocumentNumber)
            .Distinct()
            .Where(_selectedPdfDocumentNumbers.Contains)
            .ToList();
    }

    private void SelectPdfDocument(int documentNumber, bool extendSelection)
    {
        if (_workspace is null || !_workspace.Pages.Any(page => page.SourceDocumentNumber == documentNumber)) return;
        // A plain click replaces the selection with this one document.
        if (!extendSelection)
        {
            _selectedPdfDocumentNumbers.Clear();
            _selectedPdfDocumentNumbers.Add(documentNumber);
        }
        else if (!_selectedPdfDocumentNumbers.Add(documentNumber)) _selectedPdfDocumentNumbers.Remove(documentNumber);
        _pageList.Invalidate();
        // The viewer sync runs without being awaited, so the status below updates immediately.
        _ = SyncViewerPresentationAsync();
        // Counting through ValidSelectedPdfDocumentNumbers ignores stale numbers still held in the
        // set.
        var count = ValidSelectedPdfDocumentNumbers().Count;
        SetStatus(count switch
        {
            0 => "Keine PDF markiert.",
            1 => "1 PDF markiert – mit Strg weitere auswählen.",
            _ => $"{count} PDFs markiert – Rechtsklick zum Zusammenführen."
        });
    }

    private async Task SaveContextPdfAsync()
    {
        // Collects every page of the right-clicked document. The name comes from its first page's
        // source file, so "rechnung.pdf" and document 2 give "rechnung_PDF-2.pdf".
        if (_workspace is null || _contextPdfDocumentNumber <= 0) return;
        var documentNumber = _contextPdfDocumentNumber;
        var indices = Enumerable.Range(0, _workspace.PageCount)
            .Where(index => _workspace.Pages[index].SourceDocumentNumber == documentNumber)
            .ToArray();
        if (indices.Length == 0) return;
        var source = Path.GetFileNameWithoutExtension(_workspace.Pages[indices[0]].SourceFileName);
        await ExportPagesAsync(indices, $"{source}_PDF-{documentNumber}.pdf", $"PDF {documentNumber} speichern unter");
    }

    private async Task CreatePdfFromSelectedAsync()
    {
        if (_workspace is null) return;
        var documents = ValidSelectedPdfDocumentNumbers();
        // Merging needs at least two valid selected documents; MergeDocuments returns the index to
        // select.
        if (documents.Count < 2) return;
        await ApplyPageEditAsync(
            () => _workspace.MergeDocuments(documents),
            $"{documents.Count} markierte PDFs wurden als neue PDF-Gruppe erstellt.");
    }

    private async Task SaveSelectedPdfsAsync()
    {
        if (_workspace is null) return;
        var documents = ValidSelectedPdfDocumentNumbers();
        // The export needs at least two documents, and their pages keep the workspace order.
        if (documents.Count < 2) return;
        var selected = new HashSet<int>(documents);
        var indices = Enumerable.Range(0, _workspace.PageCount)
            .Where(index => selected.Contains(_workspace.Pages[index].SourceDocumentNumber))
            .ToArray();
        var source = Path.GetFileNameWithoutExtension(_workspace.FileName);
        await ExportPagesAsync(indices, $"{source}_auswahl.pdf", "Markierte PDFs speichern unter");
    }

    private int[] ContextSelectedPageIndices()
    {
        // Returns an empty array when the right-clicked page is out of range.
        if (_workspace is null || _contextPageIndex < 0 || _contextPageIndex >= _workspace.PageCount) return Array.Empty<int>();
        var selected = _pageList.SelectedIndices.Cast<int>().Where(index => index >= 0 && index < _workspace.PageCount)
            .Distinct().Order().ToArray();
        // The list selection is used only if it contains the right-clicked page. Example:
        // selection {4,1,2} and right-click on 2 give [1,2,4]; a right-click on 5 gives [5].
        if (!selected.Contains(_contextPageIndex)) return new[] { _contextPageIndex };
        return selected;
    }

    private async Task CreateSelectedPagesAsync()
    {
        if (_workspace is null) return;
        var selected = ContextSelectedPageIndices();
        // Selecting every page is refused, so at least one page stays outside the new group.
        if (selected.Length == 0 || selected.Length >= _workspace.PageCount) return;
        await ApplyPageEditAsync(() => _workspace.CreateDocumentFromPages(selected),
            selected.Length == 1 ? "Seite als neue PDF-Gruppe angelegt – noch nicht gespeichert."
                : $"{selected.Length} Seiten als neue PDF-Gruppe angelegt – noch nicht gespeichert.");
    }

    private async Task SaveSelectedPagesAsync()
    {
        if (_workspace is null) return;
        var selected = ContextSelectedPageIndices();
        if (selected.Length == 0) return;
        await ExportPagesAsync(selected, dialogTitle: selected.Length == 1 ? "Seite als neues PDF speichern" : "Seiten als neues PDF speichern");
    }

    private async Task<bool> ExportPagesAsync(IReadOnlyList<int> selectedIndices, string? suggestedName = null, string? dialogTitle = null)
    {
        // Returns true only when the new file was written; every refusal, cancellation or failure
        // returns false.
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace is null || selectedIndices.Count == 0) return false;

        // Default name: "akte.pdf" with one page gives "akte_seite.pdf", with more pages
        // "akte_auswahl.pdf".
        var suffix = selectedIndices.Count == 1 ? "_seite" : "_auswahl";
        var source = Path.GetFileNameWithoutExtension(_workspace.FileName);
        using var dialog = new SaveFileDialog
        {
            Title = dialogTitle ?? (selectedIndices.Count == 1 ? "Einzelne Seite speichern" : "Ausgewählte Seiten speichern"),
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
            FileName = suggestedName ?? $"{source}{suffix}.pdf",
            InitialDirectory = Path.GetDirectoryName(_workspace.FilePath),
            RestoreDirectory = true
        };
        if ((ExportDialogForTest?.Invoke(dialog) ?? dialog.ShowDialog(this)) != DialogResult.OK)
        {
            SetStatus("Speichern unter abgebrochen – es wurde keine PDF erstellt.");
            return false;
        }
        var targetPath = Path.GetFullPath(dialog.FileName);
        // Full paths are compared case-insensitively, so the open original cannot be overwritten
        // through a differently spelled path.
        if (string.Equals(targetPath, Path.GetFullPath(_workspace.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "Die geöffnete Original-PDF wird nicht überschrieben. Wählen Sie einen neuen Dateinamen.",
                "calteFen – PDF exportieren", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        var overwrite = File.Exists(targetPath);
        SetBusy(true, "Neue PDF wird erstellt …");
        // The temporary file lies in the target folder, which makes File.Move a rename on the same
        // volume; the GUID keeps concurrent names apart.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(targetPath)!, ".caltefen-export-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Pages come from the viewer's current PDF, so unsaved viewer edits are included in
            // the export.
            var capturedPdf = await CaptureViewerPdfAsync();
            var bytes = await Task.Run(() => PdfWorkspace.BuildSelectedPdf(capturedPdf, selectedIndices));
            await File.WriteAllBytesAsync(temporaryPath, bytes);
            File.Move(temporaryPath, targetPath, overwrite);
            SetStatus("Neue PDF gespeichert: " + targetPath);
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Die neue PDF konnte nicht erstellt werden.\n\n" + exception.Message,
                "calteFen – PDF exportieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus("PDF-Export fehlgeschlagen – das geöffnete Dokument bleibt unverändert.");
            return false;
        }
        finally
        {
            // Runs after success too; the moved temporary path no longer exists then, so the
            // delete has nothing to do.
            TryDelete(temporaryPath);
            SetBusy(false);
        }
    }

    private async Task RotateSelectedAsync(int degrees)
    {
        if (!CanEditSelectedPage()) return;
        var selectedIndex = _pageList.SelectedIndex;
        await ApplyPageEditAsync(() =>
        {
            _workspace!.Rotate(selectedIndex, degrees);
            // After a rotation the same page stays selected.
            return selectedIndex;
        }, "Seite gedreht – noch nicht gespeichert.");
    }

    private async Task DeleteSelectedAsync()
    {
        if (!CanEditSelectedPage()) return;
        var selectedIndex = _pageList.SelectedIndex;
        await ApplyPageEditAsync(() =>
        {
            _workspace!.Delete(selectedIndex);
            // The selection is clamped to the new last page: deleting index 4 of 5 pages gives
            // Math.Min(4, 3) = 3.
            return Math.Min(selectedIndex, _workspace.PageCount - 1);
        }, "Seite gelöscht – noch nicht gespeichert.");
    }

    private async Task DeleteContextPageAsync()
    {
        // The only remaining page cannot be deleted.
        if (!CanEditContextPage() || _workspace!.PageCount <= 1) return;
        var selectedIndex = _contextPageIndex;
        await ApplyPageEditAsync(() => { _workspace.Delete(selectedIndex); return Math.Min(selectedIndex, _workspace.PageCount - 1); },
            "Seite gelöscht – noch nicht gespeichert.");
    }

    private async Task MoveSelectedAsync(int direction)
    {
        if (!CanEditSelectedPage()) return;
        var from = _pageList.SelectedIndex;
        var to = from + direction;
        // A move past either end is ignored, for example moving the first page by -1.
        if (to < 0 || to >= _workspace!.PageCount) return;
        await ApplyPageEditAsync(() =>
        {
            _workspace.Move(from, to);
            return to;
        }, "Seite verschoben – noch nicht gespeichert.");
    }

    private async Task MovePageAsync(int from, int to)
    {
        // Both indices must be in range and different; otherwise nothing happens.
        if (IsInteractionBlocked || _workspace is null || from < 0 || to < 0 || from >= _workspace.PageCount ||
            to >= _workspace.PageCount || from == to) return;
        await ApplyPageEditAsync(() =>
        {
            _workspace.Move(from, to);
            return to;
        }, "Seite verschoben – noch nicht gespeichert.");
    }

    private async Task MovePageIntoDocumentAsync(int from, int to, int targetDocumentNumber)
    {
        // Unlike MovePageAsync, from equal to to is allowed, because the page may only change its
        // document.
        if (IsInteractionBlocked || _workspace is null || from < 0 || to < 0 || from >= _workspace.PageCount || to >= _workspace.PageCount) return;
        await ApplyPageEditAsync(() =>
        {
            _workspace.MoveIntoDocument(from, to, targetDocumentNumber);
            return to;
        }, "Seite zum vorhandenen PDF hinzugefügt.");
    }

    private async Task MoveViewerPagesAsync(IReadOnlyCollection<int> fromIndices, int insertionIndex, int targetPageIndex)
    {
        // insertionIndex may equal PageCount, which means inserting after the last page.
        if (IsInteractionBlocked || _workspace is null || fromIndices.Count == 0 || insertionIndex < 0 || insertionIndex > _workspace.PageCount) return;
        // The target page must not be one of the moved pages; its document receives them.
        if (targetPageIndex < 0 || targetPageIndex >= _workspace.PageCount || fromIndices.Contains(targetPageIndex)) return;
        var targetDocumentNumber = _workspace.Pages[targetPageIndex].SourceDocumentNumber;
        // The distinct count drives both the status text and how many pages get selected.
        var count = fromIndices.Distinct().Count();
        await ApplyPageEditAsync(() => _workspace.MovePagesIntoDocument(fromIndices, insertionIndex, targetDocumentNumber),
            count == 1 ? "Seite in der Übersicht verschoben – noch nicht gespeichert." : $"{count} Seiten in der Übersicht verschoben – noch nicht gespeichert.",
            count);
    }

    private async Task CreateViewerDocumentAsync(IReadOnlyCollection<int> pageIndices)
    {
        if (IsInteractionBlocked || _workspace is null || pageIndices.Count == 0) return;
        var selected = pageIndices.Distinct().Order().ToArray();
        // Rejects duplicate indices (the distinct length then differs), out-of-range indices, and
        // a selection of every page.
        if (selected.Length != pageIndices.Count || selected.Any(index => index < 0 || index >= _workspace.PageCount) ||
            selected.Length >= _workspace.PageCount) return;
        await ApplyPageEditAsync(() => _workspace.CreateDocumentFromPages(selected),
            selected.Length == 1 ? "Seite als neue PDF-Gruppe angelegt – noch nicht gespeichert."
                : $"{selected.Length} Seiten als neue PDF-Gruppe angelegt – noch nicht gespeichert.", selected.Length);
    }

    /// <summary>
    /// edit returns the zero-based index to select, and selectionCount consecutive pages from there
    /// become selected. InvalidOperationException is shown as information and any other exception
    /// as an error.
    /// </summary>
    private async Task ApplyPageEditAsync(Func<int> edit, string status, int selectionCount = 1)
    {
        var editTimer = Stopwatch.StartNew();
        if (_workspace is null) return;
        SetBusy(true, "Vorschau wird aktualisiert …");
        try
        {
            // Waits for the pending presentation sync so that capturing or rearranging does not
            // race with it.
            await _viewerPresentationReady;
            if (_viewerHasEdits)
            {
                // Viewer edits are folded in before the edit runs; otherwise the edit would act on
                // stale pages and a rebuild would discard those edits.
                var viewerPdf = await CaptureViewerPdfAsync();
                _workspace.ReplaceWorkingDocument(viewerPdf);
                _viewerHasEdits = false;
            }
            var selectedIndex = edit();
            // Fast path: the viewer reorders its loaded pages in place. Otherwise the whole PDF is
            // rebuilt on the thread pool and reloaded.
            if (await TryRearrangeResidentPagesAsync(selectedIndex, selectionCount))
            {
                SetStatus(status);
                UpdateTitle();
                return;
            }
            var bytes = await Task.Run(_workspace.BuildPdf);
            RefreshPageList(selectedIndex);
            // Example: selectedIndex 2 with selectionCount 3 stores [2,3,4] for the new preview.
            _pendingViewerPageSelection = Enumerable.Range(selectedIndex, selectionCount).ToArray();
            await ShowPreviewAsync(bytes, selectedIndex);
            SetStatus(status);
            UpdateTitle();
        }
        catch (InvalidOperationException exception)
        {
            _pendingViewerPageSelection = null;
            MessageBox.Show(this, exception.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            _pendingViewerPageSelection = null;
            MessageBox.Show(this, "Die PDF-Vorschau konnte nicht aktualisiert werden.\n\n" + exception.Message,
                "calteFen – Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            LastPageEditMillisecondsForTest = editTimer.Elapsed.TotalMilliseconds;
            SetBusy(false);
        }
    }

    private async Task<byte[]> CaptureViewerPdfAsync()
    {
        // The download file is deleted in the finally block even if reading it fails.
        var downloadedPath = await RequestViewerPdfAsync(_previewDirectory);
        try { return await File.ReadAllBytesAsync(downloadedPath); }
        finally { TryDelete(downloadedPath); }
    }

    private async Task<bool> TryRearrangeResidentPagesAsync(int selectedIndex, int selectionCount)
    {
        // Returning false sends the caller to the full rebuild, for example when viewer edits are
        // unapplied.
        if (!_webViewReady || !_viewerDocumentReady || _workspace is null || _viewerHasEdits) return false;
        // Each entry names a page by preview identity, source index and rotation delta, for
        // example "id:3:90".
        var order = _workspace.Pages.Select(page => $"{_workspace.PreviewIdentity}:{page.SourceIndex}:{page.RotationDelta}")
            .ToArray();
        var groups = SerializeViewerPageGroups();
        // The optional call with ?? null yields "null" when the page function is missing; the
        // selected page is passed one-based.
        var script = $"window.caltefenRearrangePages?.({JsonSerializer.Serialize(order)}, {selectedIndex + 1}, {groups}) ?? null";
        var result = await _webView.ExecuteScriptAsync(script);
        if (result == "null") return false;
        var logical = JsonSerializer.Deserialize<int[]>(result);
        // The result needs one entry per workspace page; any other length falls back to the
        // rebuild.
        if (logical is null || logical.Length != _workspace.PageCount) return false;
        // Stored so that later downloads are rewritten into this logical order.
        _viewerLogicalOrder = logical;
        var oldTopIndex = _pageList.TopIndex;
        _suppressPageNavigation = true;
        // The finally block clears the suppression even if RefreshPageList throws.
        try { RefreshPageList(selectedIndex); }
        finally { _suppressPageNavigation = false; }
        ApplyViewerPageSelection(Enumerable.Range(selectedIndex + 1, selectionCount));
        // Restores the previous scroll position, clamped to the new item count, so the list does
        // not jump.
        _pageList.TopIndex = Math.Clamp(oldTopIndex, 0, Math.Max(0, _pageList.Items.Count - 1));
        _retainViewerSidebarDropPreview = false;
        ClearViewerSidebarDropPreview(true);
        await SyncViewerSelectionOnlyAsync();
        return true;
    }

    private Task SyncViewerSelectionOnlyAsync()
    {
        // Does nothing until the viewer holds a loaded document.
        if (!_webViewReady || !_viewerDocumentReady || _webView.CoreWebView2 is null) return Task.CompletedTask;
        // Page numbers are sent one-based, and functions missing from the page are skipped by the
        // optional calls.
        var pageSelection = _pageList.SelectedIndices.Cast<int>()
            .Select(index => index + 1)
            .ToArray();
        var documentSelection = ValidSelectedPdfDocumentNumbers().ToArray();
        return _webView.ExecuteScriptAsync("window.caltefenSetSelectedPages?.(" + JsonSerializer.Serialize(pageSelection) + ");" +
            "window.caltefenSetSelectedDocuments?.(" + JsonSerializer.Serialize(documentSelection) + ");");
    }

    private async Task<string> RequestViewerPdfAsync(string outputDirectory)
    {
        // Only one download may run at a time, and it needs a loaded viewer document.
        if (!_viewerDocumentReady || _workspace is null) throw new InvalidOperationException("Die PDF ist noch nicht vollständig geladen.");
        if (_pendingDownload is not null) throw new InvalidOperationException("Es läuft bereits ein Speichervorgang.");

        Directory.CreateDirectory(outputDirectory);
        var token = Guid.NewGuid().ToString("N");
        // The dot-prefixed name with the token is unique per request and lies inside the given
        // directory.
        _pendingDownloadPath = Path.Combine(outputDirectory, ".calteFen-" + token + ".pdf");
        _pendingDownloadToken = token;
        _pendingDownload = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await _webView.ExecuteScriptAsync("window.caltefenDownload(" + JsonSerializer.Serialize(token) + ");");
            // Waits up to 45 seconds for the reply that completes _pendingDownload with the saved
            // path; a timeout becomes an IOException.
            var downloadedPath = await _pendingDownload.Task.WaitAsync(TimeSpan.FromSeconds(45));
            // The viewer may show its loaded pages rearranged, or fewer of them after a delete.
            // _viewerLogicalOrder maps each shown position to a loaded page index; while it is set,
            // the downloaded file (all loaded pages in loaded order) is rewritten into logical
            // order. For example, [0,2,1] swaps the second and third pages, [0,1] of three loaded
            // pages drops the third, and an empty array leaves the file untouched.
            if (_viewerLogicalOrder.Length > 0)
            {
                var bytes = await File.ReadAllBytesAsync(downloadedPath);
                var order = _viewerLogicalOrder.ToArray();
                var ordered = await Task.Run(() => PdfWorkspace.BuildSelectedPdf(bytes, order));
                await File.WriteAllBytesAsync(downloadedPath, ordered);
            }
            return downloadedPath;
        }
        catch (TimeoutException exception)
        { throw new IOException("Die PDF-Anzeige hat den Speichervorgang nicht rechtzeitig abgeschlossen.", exception); }
        finally { _pendingDownload = null; _pendingDownloadPath = null; _pendingDownloadToken = null; }
    }
}
