/*
 * Connects the form's menu, drag-and-drop, tray and close events to async workers, and saves the
 * workspace PDF. Saving asks the viewer for a prepared PDF in the target folder, commits it on a
 * worker thread, then reloads the page list and viewer. The _closeAfterSuccessfulSave and
 * _exitRequested flags are cleared whenever a save cannot finish, and a pending close runs only
 * once the workspace is no longer dirty. The page context menu picks its visible and enabled items
 * from whether the clicked page belongs to a context PDF and how many PDFs or pages are selected.
 */
namespace CalteFen;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows the wait cursor from construction until Dispose, which sets the default cursor rather
    /// than the one active before.
    /// </summary>
    private sealed class WaitCursorScope : IDisposable
    {
        public WaitCursorScope() => Cursor.Current = Cursors.WaitCursor;

        public void Dispose() => Cursor.Current = Cursors.Default;
    }

    /// <summary>
    /// Each click handler only awaits its worker, which keeps the async void surface to the event
    /// signature.
    /// </summary>
    private async void OnSaveContextPdfClick(object? sender, EventArgs e)
    {
        await SaveContextPdfAsync();
    }

    private async void OnCreatePdfFromSelectedClick(object? sender, EventArgs e)
    {
        await CreatePdfFromSelectedAsync();
    }

    private async void OnSaveSelectedPdfsClick(object? sender, EventArgs e)
    {
        await SaveSelectedPdfsAsync();
    }

    private async void OnCreateSelectedPagesClick(object? sender, EventArgs e)
    {
        await CreateSelectedPagesAsync();
    }

    private async void OnSaveSelectedPagesClick(object? sender, EventArgs e)
    {
        await SaveSelectedPagesAsync();
    }

    private async void OnDeletePageClick(object? sender, EventArgs e)
    {
        await DeleteContextPageAsync();
    }

    /// <summary>
    /// A page belongs to the context PDF only when its source document number equals
    /// _contextPdfDocumentNumber exactly.
    /// </summary>
    private bool IsPageFromContextPdf(PageState page) => page.SourceDocumentNumber == _contextPdfDocumentNumber;

    /// <summary>
    /// The page menu is disposed every time it closes.
    /// </summary>
    private void OnPageMenuClosed(object? sender, EventArgs e) => _pageMenu.Dispose();

    private void OnPageListDragLeave(object? sender, EventArgs e)
    {
        ClearPageDropTarget();
    }

    private async void OnPageListDragDrop(object? sender, DragEventArgs eventArgs)
    {
        await PageListOnDragDropAsync(eventArgs);
    }

    private async void OnMainDragDrop(object? sender, DragEventArgs eventArgs)
    {
        await MainFormOnDragDropAsync(eventArgs);
    }

    private void OnShowWindowClicked(object? sender, EventArgs e) => RestoreFromBackground();

    private void OnExitClicked(object? sender, EventArgs e) => RequestExit();

    private void OnTrayIconDoubleClick(object? sender, EventArgs e) => RestoreFromBackground();

    /// <summary>
    /// The tray icon is hidden before it is disposed, and preview files are deleted last, after the
    /// wheel hook is stopped.
    /// </summary>
    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        StopDragMouseWheelHook();

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        CleanupPreviewFiles();
    }

    /// <summary>
    /// Routes to the same drop handling as OnMainDragDrop.
    /// </summary>
    private async void OnMainDrop(object? sender, DragEventArgs eventArgs)
    {
        await MainFormOnDragDropAsync(eventArgs);
    }

    /// <summary>
    /// A null saveAsPath means the original file is overwritten, so only that case checks that the
    /// original can be replaced.
    /// </summary>
    private async Task SaveDocumentCoreAsync(string? saveAsPath, bool overwrite)
    {
        if (IsInteractionBlocked || _workspace is null)
        {
            return;
        }

        if (!_viewerDocumentReady)
        {
            MessageBox.Show(
                this,
                "Die PDF ist noch nicht vollständig geladen. Bitte versuchen Sie es gleich noch einmal.",
                AppTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // As after a failed save, a pending close or exit is cancelled.
            _closeAfterSuccessfulSave = false;
            _exitRequested = false;
            return;
        }

        SetBusy(true, "PDF wird gespeichert …");
        string? preparedPdfPath = null;

        try
        {
            if (saveAsPath is null)
            {
                _workspace.EnsureOriginalCanBeOverwritten();
            }

            // SelectedIndex is -1 with no selection, which becomes page 0.
            var selectedIndex = Math.Max(0, _pageList.SelectedIndex);
            // The prepared PDF is written into the folder of the target file, the new path's
            // folder for save-as or the original's otherwise.
            var workingDirectory = Path.GetDirectoryName(saveAsPath ?? _workspace.FilePath)
                ?? throw new IOException("Der Ordner der PDF-Datei konnte nicht ermittelt werden.");

            preparedPdfPath = await RequestViewerPdfAsync(workingDirectory);

            await Task.Run(() => _workspace.CommitPreparedPdf(preparedPdfPath, saveAsPath, overwrite));
            // Clearing the path after a successful commit stops the finally block from deleting
            // the committed file; if the commit throws, the prepared file is removed.
            preparedPdfPath = null;

            // The old selection is clamped to the new page count, e.g. index 5 with 3 pages
            // selects index 2.
            RefreshPageList(Math.Min(selectedIndex, _workspace.PageCount - 1));
            await ShowOriginalFileAsync(_workspace.FilePath, Math.Min(selectedIndex, _workspace.PageCount - 1));
            SetStatus($"Gespeichert: {_workspace.FilePath} ({DateTime.Now:HH:mm:ss})");
            UpdateTitle();
        }
        catch (Exception exception)
        {
            ShowSaveError(exception);
            _closeAfterSuccessfulSave = false;
            _exitRequested = false;
        }
        finally
        {
            if (preparedPdfPath is not null)
            {
                TryDelete(preparedPdfPath);
            }

            SetBusy(false);
        }

        // Runs after the finally block has cleared the busy state, and Close is queued with
        // BeginInvoke so it runs after this method returns.
        if (_closeAfterSuccessfulSave && _workspace is { IsDirty: false })
        {
            _closeAfterSuccessfulSave = false;
            BeginInvoke(new Action(Close));
        }
    }

    private readonly record struct PrintPreparationInfo(
        int Pages,
        int RenderedPages,
        double PageWidthPoints,
        double PageHeightPoints,
        bool EqualPageSizes);

    private sealed class PageMenuOpeningHandler
    {
        public required ToolStripItem savePdfItem;
        public required ToolStripItem createSelectedPdfItem;
        public required ToolStripItem saveSelectedPdfsItem;
        public required ToolStripItem createPagesItem;
        public required ToolStripItem savePagesItem;
        public required ToolStripItem deletePageItem;
        public required MainForm Owner;

        internal void OnOpening(
            object? sender,
            System.ComponentModel.CancelEventArgs eventArgs)
        {
            // Without a valid page under the click the menu is cancelled, so none of the item
            // state below is computed.
            if (!Owner._pageContextTargetValid)
            {
                eventArgs.Cancel = true;
                return;
            }

            // A context PDF counts only if the viewer is ready, its number is positive and at
            // least one workspace page comes from it.
            var hasContextPdf = Owner._workspace is not null
                && Owner._viewerDocumentReady
                && Owner._contextPdfDocumentNumber > 0
                && Owner._workspace.Pages.Any(page => page.SourceDocumentNumber == Owner._contextPdfDocumentNumber);
            var selectedPdfCount = Owner.ValidSelectedPdfDocumentNumbers().Count;
            savePdfItem.Text = $"PDF {Owner._contextPdfDocumentNumber} speichern unter …";
            // With two or more PDFs selected, the two multi-PDF items replace the single save
            // item; e.g. three selected shows create and save for the selection and hides this
            // one.
            savePdfItem.Visible = hasContextPdf && selectedPdfCount < 2;
            savePdfItem.Enabled = hasContextPdf && !Owner.IsInteractionBlocked;
            createSelectedPdfItem.Visible = hasContextPdf && selectedPdfCount >= 2;
            createSelectedPdfItem.Enabled = hasContextPdf && selectedPdfCount >= 2
                && !Owner.IsInteractionBlocked;
            saveSelectedPdfsItem.Visible = hasContextPdf && selectedPdfCount >= 2;
            saveSelectedPdfsItem.Enabled = hasContextPdf && selectedPdfCount >= 2
                && !Owner.IsInteractionBlocked;

            // Page-level actions appear only when the click is not on a context PDF.
            createPagesItem.Visible = !hasContextPdf;
            savePagesItem.Visible = !hasContextPdf;
            deletePageItem.Visible = !hasContextPdf;

            var selectedCount = Owner.ContextSelectedPageIndices().Length;
            createPagesItem.Text = selectedCount == 1
                ? "Seite als neues PDF anlegen"
                : "Seiten als neues PDF anlegen";
            savePagesItem.Text = selectedCount == 1
                ? "Seite als neues PDF speichern …"
                : "Seiten als neues PDF speichern …";
            // Creating needs fewer pages selected than the document has, e.g. all 4 of 4 disables
            // it, while saving the same selection stays enabled.
            createPagesItem.Enabled = !hasContextPdf
                && selectedCount > 0
                && selectedCount < (Owner._workspace?.PageCount ?? 0)
                && !Owner.IsInteractionBlocked;
            savePagesItem.Enabled = !hasContextPdf && selectedCount > 0 && !Owner.IsInteractionBlocked;
            // Deleting is refused when only one page remains.
            deletePageItem.Enabled = !hasContextPdf
                && Owner.CanEditContextPage()
                && Owner._workspace!.PageCount > 1;
        }
    }
}

internal sealed record NewPdfDropTarget(int Number)
{
    /// <summary>
    /// Number 3 gives "PDF 3".
    /// </summary>
    public override string ToString() => $"PDF {Number}";
}
