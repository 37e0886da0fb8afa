/*
 * Handles the page sidebar's mouse input, drag and drop of pages, forwarding of wheel input to the
 * WebView2 viewer script, and a per-version on-disk cache of the viewer assets. A left press
 * records the page under the pointer as drag source, and a move beyond the system drag rectangle
 * starts DoDragDrop with the selected indices. BeginPageDrag and EndPageDrag bracket that drag:
 * they set up and tear down the cursor visual, the wheel hook and a temporary new-PDF target item.
 * DragOver turns the pointer position into an insertion slot and target document and mirrors them
 * into the viewer as a preview. DragDrop reuses that state when the pointer has barely moved and
 * applies the edit through the workspace. The cache code copies the viewer assets under a file
 * lock, validates them with a version-plus-hash marker, and deletes sibling cache directories that
 * have no running session.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace CalteFen;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Group colors are picked as (SourceDocumentNumber - 1) modulo the 18 entries, so document 1
    /// gets the first color and document 20 gets index 19 % 18 = 1, the second color.
    /// </summary>
    private static readonly Color[] PageGroupColors =
    {
        Color.FromArgb(232, 242, 255),
        Color.FromArgb(232, 247, 236),
        Color.FromArgb(255, 247, 224),
        Color.FromArgb(246, 237, 255),
        Color.FromArgb(231, 248, 247),
        Color.FromArgb(255, 237, 237),
        Color.FromArgb(238, 224, 207),
        Color.FromArgb(255, 225, 196),
        Color.FromArgb(218, 221, 224),
        Color.FromArgb(235, 211, 183),
        Color.FromArgb(255, 211, 167),
        Color.FromArgb(222, 215, 210),
        Color.FromArgb(222, 233, 250),
        Color.FromArgb(230, 239, 218),
        Color.FromArgb(243, 220, 200),
        Color.FromArgb(207, 211, 214),
        Color.FromArgb(248, 232, 184),
        Color.FromArgb(228, 205, 191)
    };
    /// <summary>
    /// Three-part assembly version such as major.minor.build, falling back to "1.0.0" when the
    /// assembly carries no version.
    /// </summary>
    private static readonly string AppVersion = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// Part of the cache marker, so a version change invalidates the cached viewer even if the
    /// asset files are byte-identical.
    /// </summary>
    private static readonly string ViewerCacheVersion = AppVersion;

    /// <summary>
    /// Cases are checked in order: a left click on a group header marks or unmarks that PDF; a
    /// right click on header text makes that PDF the context target; a Ctrl+left click on a page
    /// only clears PDF marks; anything else records the drag source and context page.
    /// </summary>
    private void PageListOnMouseDown(object? sender, MouseEventArgs eventArgs)
    {
        // Ends any gesture left over from an earlier press before this press is evaluated.
        _pageList.EndPageDragGesture();
        // Ctrl counts as held also while the list reports an ongoing control page selection.
        bool controlPageSelection = (Control.ModifierKeys & Keys.Control) == Keys.Control || _pageList.ControlPageSelectionInProgress;
        if (eventArgs.Button == MouseButtons.Left && _pageMenu.Visible) _pageMenu.Close(ToolStripDropDownCloseReason.AppClicked);
        // Context state is reset first, so a context menu opened after this press sees only the
        // target this press sets.
        _pageContextTargetValid = false;
        _contextPageIndex = -1;
        _dragStart = eventArgs.Location;
        int groupHeaderIndex = PdfGroupHeaderIndexAt(eventArgs.Location);
        int pageIndex = _pageList.PageIndexAt(eventArgs.Location);
        if (eventArgs.Button == MouseButtons.Left && groupHeaderIndex >= 0 && _workspace != null)
        {
            _dragSourceIndex = -1;
            int documentNumber = _workspace.Pages[groupHeaderIndex].SourceDocumentNumber;
            // Navigation is suppressed while the page selection is cleared, so the
            // SelectedIndexChanged handler only refreshes commands and title instead of moving the
            // viewer.
            _suppressPageNavigation = true;
            try { _pageList.ClearSelected(); }
            finally { _suppressPageNavigation = false; }
            // Clicking the single marked PDF again without Ctrl unmarks it; every other case goes
            // to SelectPdfDocument, which adds to the marks when Ctrl is held.
            if (!controlPageSelection && _selectedPdfDocumentNumbers.Count == 1 && _selectedPdfDocumentNumbers.Contains(documentNumber))
            {
                _selectedPdfDocumentNumbers.Clear();
                _pageList.Invalidate();
                UpdateCommandState();
                UpdateTitle();
                _ = SyncViewerPresentationAsync();
                SetStatus("Keine PDF markiert.");
            }
            else
            {
                SelectPdfDocument(documentNumber, controlPageSelection);
            }
            return;
        }
        // Header text is tested only for the right button; for other buttons the index stays -1.
        int headerTextIndex = eventArgs.Button == MouseButtons.Right ? PdfGroupHeaderTextIndexAt(eventArgs.Location) : -1;
        if (headerTextIndex >= 0 && _workspace != null)
        {
            _dragSourceIndex = -1;
            // Only the document number is recorded; the context page index stays -1.
            _contextPdfDocumentNumber = _workspace.Pages[headerTextIndex].SourceDocumentNumber;
            _pageContextTargetValid = true;
            return;
        }
        _contextPdfDocumentNumber = -1;
        // Ctrl+left on a page sets no drag source, so MouseMove never starts a drag and the list
        // handles the selection toggle itself.
        if (eventArgs.Button == MouseButtons.Left && pageIndex >= 0 && controlPageSelection && _workspace != null)
        {
            _dragSourceIndex = -1;
            if (_selectedPdfDocumentNumbers.Count > 0)
            {
                _selectedPdfDocumentNumbers.Clear();
                _pageList.Invalidate();
            }
            return;
        }
        if (eventArgs.Button == MouseButtons.Left && _selectedPdfDocumentNumbers.Count > 0)
        {
            _selectedPdfDocumentNumbers.Clear();
            _pageList.Invalidate();
        }
        // May be -1 when the press misses every page; then neither a drag nor a context page
        // follows.
        _dragSourceIndex = pageIndex;
        if (eventArgs.Button == MouseButtons.Right)
        {
            _pageContextTargetValid = pageIndex >= 0;
            _contextPageIndex = pageIndex;
            // Erweiterte Seitenauswahl nicht verwerfen, wenn bereits gewählt.
            if (pageIndex >= 0 && !_pageList.SelectedIndices.Contains(pageIndex))
            {
                _pageList.ClearSelected();
                _pageList.SetSelected(pageIndex, true);
            }
        }
        else if (_dragSourceIndex >= 0)
        {
            // Pressing on a page that is already part of a multi-selection keeps the selection, so
            // all of those pages are dragged together.
            if (!_pageList.SelectedIndices.Contains(_dragSourceIndex))
            {
                _pageList.ClearSelected();
                _pageList.SetSelected(_dragSourceIndex, true);
            }
            if (eventArgs.Button == MouseButtons.Left)
            {
                _pageList.BeginPageDragGesture();
            }
        }
    }

    private void ClosePageContextMenuOnLeftClick(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left) ClosePageContextMenu();
    }

    private void ClosePageContextMenu()
    {
        if (_pageMenu.Visible) _pageMenu.Close(ToolStripDropDownCloseReason.AppClicked);
    }

    /// <summary>
    /// A drag starts only once the pointer leaves a DragSize rectangle centered on the press point;
    /// with a 4x4 size and a press at (100,50) the rectangle covers x 98 to 101, so reaching x 102
    /// starts it.
    /// </summary>
    private void PageListOnMouseMove(object? sender, MouseEventArgs eventArgs)
    {
        if (IsInteractionBlocked || !_viewerDocumentReady || _workspace is null || eventArgs.Button != MouseButtons.Left || _dragSourceIndex < 0 ||
            _pageDragActive) return;
        Size dragSize = SystemInformation.DragSize;
        Rectangle dragRectangle = new(_dragStart.X - dragSize.Width / 2,
            _dragStart.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
        if (!dragRectangle.Contains(eventArgs.Location))
        {
            try
            {
                BeginPageDrag();
                // DoDragDrop returns only when the drag ends, and the finally block resets drag
                // state even if a handler throws; the drop handler also calls EndPageDrag, so on a
                // drop it runs twice and the second call finds the state already cleared.
                _pageList.DoDragDrop(_dragPageIndices, DragDropEffects.Move);
            }
            finally
            {
                EndPageDrag();
            }
        }
    }

    private void BeginPageDrag()
    {
        PdfWorkspace workspace = _workspace ?? throw new InvalidOperationException("Kein PDF geöffnet.");
        _retainViewerSidebarDropPreview = false;
        ClearViewerSidebarDropPreview(true);
        // The dragged set is the selected indices in range, deduplicated and sorted; selection
        // {5,2,2} with source 2 gives [2,5].
        _dragPageIndices = _pageList.SelectedIndices.Cast<int>().Where(index => index >= 0 && index < workspace.PageCount)
            .Distinct().Order().ToArray();
        // If the source page is not part of that set, only the source page is dragged.
        if (!_dragPageIndices.Contains(_dragSourceIndex)) _dragPageIndices = new[] { _dragSourceIndex };

        PageState sourcePage = workspace.Pages[_dragSourceIndex];
        // The visual is labeled "[display number] file name" and tinted with the source page's
        // group color.
        _pageDragVisual = new PageDragVisual($"[{sourcePage.DisplayNumber}] {sourcePage.SourceFileName}",
            PageGroupColors[(sourcePage.SourceDocumentNumber - 1) % PageGroupColors.Length], DeviceDpi,
            _pageList.ClientSize.Width, _dragPageIndices.Length);
        _pageDragActive = true;
        EnsureDragMouseWheelHook();
        // The new-PDF target is offered only when fewer than all pages are dragged, and only once;
        // its number is the highest document number plus one, so documents 1 to 3 give 4.
        if (_dragPageIndices.Length < workspace.PageCount && !_pageList.Items.OfType<NewPdfDropTarget>().Any())
        {
            int nextDocumentNumber = workspace.Pages.Max(candidate => candidate.SourceDocumentNumber) + 1;
            _ = _pageList.Items.Add(new NewPdfDropTarget(nextDocumentNumber));
        }
        _pageList.BeginAnimatedDragLayout(PageListItemBaseHeight);
        _pageList.Invalidate();
    }

    private void ClearPageDropTarget()
    {
        // Forgetting the last point makes the next DragOver recompute the target instead of taking
        // its unchanged-point shortcut.
        _lastSidebarDropPoint = null;
        SetPageDropTarget(-1, false, -1);
    }

    private void SetPageDropTarget(int insertionIndex, bool newPdfDropActive, int existingPdfDropTargetNumber, int insertionAnchorY = -1)
    {
        // The list is repainted only when the new-PDF flag or the target document changes; the
        // insertion marker itself is handed to the list.
        bool changedState = _newPdfDropActive != newPdfDropActive ||
            _existingPdfDropTargetNumber != existingPdfDropTargetNumber;
        _newPdfDropActive = newPdfDropActive;
        _existingPdfDropTargetNumber = existingPdfDropTargetNumber;
        _pageList.SetInsertionTarget(insertionIndex, insertionAnchorY);
        if (changedState) _pageList.Invalidate();
        // A viewer preview is shown only for a real insertion slot; the new-PDF target or slot -1
        // clears it.
        if (insertionIndex >= 0 && !newPdfDropActive)
        {
            PreviewSidebarDropInViewer(insertionIndex, existingPdfDropTargetNumber);
        }
        else
        {
            ClearViewerSidebarDropPreview();
        }
    }

    private void PreviewSidebarDropInViewer(int insertionIndex, int targetDocumentNumber)
    {
        // A preview needs tile view, a ready WebView and document, and at least one dragged page;
        // otherwise any existing preview is cleared.
        if (!_tileView || !_webViewReady || !_viewerDocumentReady || _webView.CoreWebView2 == null ||
            _dragPageIndices.Length == 0)
        {
            ClearViewerSidebarDropPreview();
            return;
        }
        // DragOver fires repeatedly, so the script is skipped when source pages, slot and target
        // document match the last call.
        if (_viewerPreviewSourceIndices.SequenceEqual(_dragPageIndices) &&
            _viewerPreviewInsertionIndex == insertionIndex &&
            _viewerPreviewTargetDocumentNumber == targetDocumentNumber) return;

        _viewerPreviewSourceIndices = _dragPageIndices.ToArray();
        _viewerPreviewInsertionIndex = insertionIndex;
        _viewerPreviewTargetDocumentNumber = targetDocumentNumber;
        // Page numbers go to the script 1-based, so indices [0,3] are sent as [1,4]; slot and
        // document number are passed unchanged.
        int[] pageNumbers = _dragPageIndices.Select(index => index + 1).ToArray();
        // The optional call makes this a no-op when the viewer script does not define the
        // function; the returned task is not awaited.
        _ = _webView.ExecuteScriptAsync($"window.caltefenPreviewSidebarDrop?.({JsonSerializer.Serialize(pageNumbers)}, {insertionIndex}, {targetDocumentNumber});");
    }

    private void ClearViewerSidebarDropPreview(bool force = false)
    {
        // After a drop the retain flag keeps the preview visible while the edit runs; force
        // overrides it.
        if (_retainViewerSidebarDropPreview && !force) return;
        bool hadPreview = _viewerPreviewSourceIndices.Length > 0;
        _viewerPreviewSourceIndices = Array.Empty<int>();
        _viewerPreviewInsertionIndex = -1;
        _viewerPreviewTargetDocumentNumber = -1;
        // The clear script is sent only when a preview had been recorded and the WebView is ready.
        if (hadPreview && _webViewReady && _webView.CoreWebView2 != null)
        {
            _ = _webView.ExecuteScriptAsync("window.caltefenClearSidebarDropPreview?.();");
        }
    }

    private void EndPageDrag()
    {
        _pageList.EndPageDragGesture();
        Cursor.Current = Cursors.Default;
        _pageDragVisual?.Dispose();
        _pageDragVisual = null;
        _pageDragActive = false;
        // The wheel hook is shared with drags started in the viewer, so it is stopped only when no
        // viewer drag is active.
        if (!_viewerPageDragActive) StopDragMouseWheelHook();
        _dragSourceIndex = -1;
        _dragPageIndices = Array.Empty<int>();
        _pageList.EndAnimatedDragLayout();
        // Iterating backwards keeps RemoveAt from shifting items that have not been checked yet.
        for (int index = _pageList.Items.Count - 1; index >= 0; index--)
        {
            if (_pageList.Items[index] is NewPdfDropTarget) _pageList.Items.RemoveAt(index);
        }
        ClearPageDropTarget();
        ClearViewerSidebarDropPreview();
    }

    private async void PageListOnMouseWheel(object? sender, MouseEventArgs eventArgs)
    {
        if (IsInteractionBlocked || !_viewerDocumentReady) return;
        // Marking the wheel event handled keeps the list from scrolling itself.
        if (eventArgs is HandledMouseEventArgs handled) handled.Handled = true;
        bool ctrlKey = (Control.ModifierKeys & Keys.Control) == Keys.Control;
        // Nur an die Ansicht melden; Zoom, Breite und Position steuert das Viewer-Skript zentral.
        try { await ForwardPageListWheelAsync(eventArgs.Delta, ctrlKey); }
        catch { }
    }

    /// <summary>
    /// Hook callback: it claims the wheel only during a sidebar or viewer drag while the form is
    /// visible, not minimized, and its screen bounds contain the point.
    /// </summary>
    private bool HandleDragMouseWheel(int delta, Point screenPoint)
    {
        if (!(_viewerPageDragActive || _pageDragActive) || IsDisposed || Disposing || !Visible ||
            WindowState == FormWindowState.Minimized || !Bounds.Contains(screenPoint)) return false;

        bool ctrlKey = (Control.ModifierKeys & Keys.Control) == Keys.Control;
        // The script call is posted with BeginInvoke, so the hook callback returns at once.
        BeginInvoke(new Action(() => _ = ForwardDragMouseWheelAsync(delta, ctrlKey)));
        return true;
    }

    private void EnsureDragMouseWheelHook()
    {
        // Created lazily and at most once while it exists; both drag kinds share this instance.
        _dragMouseWheelHook ??= new DragMouseWheelHook(HandleDragMouseWheel);
    }

    private void StopDragMouseWheelHook()
    {
        _dragMouseWheelHook?.Dispose();
        _dragMouseWheelHook = null;
    }

    private async Task ForwardDragMouseWheelAsync(int delta, bool ctrlKey)
    {
        // Script failures are ignored, so a failed forward never surfaces from the posted call.
        try { await ForwardPageListWheelAsync(delta, ctrlKey); } catch { }
    }

    private Task ForwardPageListWheelAsync(int delta, bool ctrlKey)
    {
        // Returns a completed task when the viewer is not ready, so awaiting callers just
        // continue.
        if (!_webViewReady || !_viewerDocumentReady || _webView.CoreWebView2 == null) return Task.CompletedTask;
        // The delta is negated, so one notch up (120) reaches the script as -120; the lower-case
        // bool forms a JavaScript literal.
        string script = $"window.caltefenHandleExternalWheel({-delta}, {ctrlKey.ToString().ToLowerInvariant()});";
        return _webView.ExecuteScriptAsync(script);
    }

    private static bool TryGetDraggedPageIndices(IDataObject? data, PdfWorkspace workspace, out int[] indices)
    {
        // An int[] payload is used as is, a single int becomes a one-element array, and anything
        // else, including null data, gives an empty array.
        indices = data is { } d && d.GetDataPresent(typeof(int[])) ? d.GetData(typeof(int[])) as int[] ?? Array.Empty<int>()
            : data is { } d2 && d2.GetDataPresent(typeof(int)) && d2.GetData(typeof(int)) is int singleIndex ? new[] { singleIndex }
            : Array.Empty<int>();
        // Duplicates are removed and the result is sorted; {3,1,3} with 5 pages gives [1,3] and
        // true, while {1,7} gives false because 7 is out of range.
        indices = indices.Distinct().Order().ToArray();
        return indices.Length > 0 && indices.All(candidate => candidate >= 0 && candidate < workspace.PageCount);
    }

    private int ExistingPdfDropTargetAt(Point clientPoint, int insertionIndex)
    {
        if (_workspace == null || _workspace.PageCount == 0) return -1;
        // A page under the pointer decides the target document directly.
        int itemIndex = _pageList.PageItemIndexAt(clientPoint);
        if (itemIndex >= 0 && itemIndex < _workspace.PageCount) return _workspace.Pages[itemIndex].SourceDocumentNumber;
        if (insertionIndex < 0) return -1;
        // Otherwise the page before the slot decides, clamped to the last page, and slot 0 uses
        // the first page; with 10 pages, slot 12 uses index 9.
        int sourceIndex = insertionIndex > 0 ? Math.Min(insertionIndex - 1, _workspace.PageCount - 1) : 0;
        return _workspace.Pages[sourceIndex].SourceDocumentNumber;
    }

    private void PageListOnDragOver(object? sender, DragEventArgs eventArgs)
    {
        // External file drops are accepted as Copy only when the data holds PDFs and either no
        // workspace is open or the viewer is ready.
        if (eventArgs.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            eventArgs.Effect = !IsInteractionBlocked && (_workspace == null || _viewerDocumentReady) &&
                (eventArgs.AllowedEffect & DragDropEffects.Copy) != 0 &&
                TryGetDroppedPdfs(eventArgs.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
            return;
        }
        // Page moves need the Move effect, page index data, and the page list itself as sender.
        if (IsInteractionBlocked || !_viewerDocumentReady || (eventArgs.AllowedEffect & DragDropEffects.Move) == 0 ||
            (eventArgs.Data?.GetDataPresent(typeof(int[])) != true && eventArgs.Data?.GetDataPresent(typeof(int)) != true) ||
            !ReferenceEquals(sender, _pageList))
        {
            eventArgs.Effect = DragDropEffects.None;
            ClearPageDropTarget();
            return;
        }
        if (_workspace is null || !TryGetDraggedPageIndices(eventArgs.Data, _workspace, out int[] fromIndices))
        {
            eventArgs.Effect = DragDropEffects.None;
            ClearPageDropTarget();
            return;
        }
        Point point = _pageList.PointToClient(new Point(eventArgs.X, eventArgs.Y));
        int topIndex = _pageList.TopIndex;
        // Auto-scroll runs at most once per 120 ms, moving one item up within 32 px of the top or
        // one down within 32 px of the bottom.
        if (Environment.TickCount64 - _lastDragScroll > 120 && _pageList.Items.Count > 0)
        {
            if (point.Y < 32) _pageList.TopIndex = Math.Max(0, topIndex - 1);
            else if (point.Y > _pageList.Height - 32) _pageList.TopIndex = Math.Min(_pageList.Items.Count - 1, topIndex + 1);
            _lastDragScroll = Environment.TickCount64;
        }
        // If the pointer moved at most 3 px on each axis and the list did not scroll, the previous
        // target stands and only the effect is recomputed.
        if (_lastSidebarDropPoint is { } previousPoint && Math.Abs(previousPoint.X - point.X) <= 3 &&
            Math.Abs(previousPoint.Y - point.Y) <= 3 && topIndex == _pageList.TopIndex)
        {
            // Moving every page into a new PDF is refused, so the effect is None then.
            eventArgs.Effect = _newPdfDropActive && fromIndices.Length >= _workspace.PageCount
                ? DragDropEffects.None : DragDropEffects.Move;
            return;
        }
        _lastSidebarDropPoint = point;
        if (_pageList.NewPdfTargetAt(point))
        {
            bool canCreateNewPdf = fromIndices.Length < _workspace.PageCount;
            eventArgs.Effect = canCreateNewPdf ? DragDropEffects.Move : DragDropEffects.None;
            SetPageDropTarget(-1, true, -1);
        }
        else
        {
            eventArgs.Effect = DragDropEffects.Move;
            int insertionIndex = _pageList.InsertionAt(point);
            int targetDocumentNumber = ExistingPdfDropTargetAt(point, insertionIndex);
            // The pointer's Y position is passed as the anchor for the insertion marker.
            SetPageDropTarget(insertionIndex, false, targetDocumentNumber, point.Y);
        }
    }

    private async Task PageListOnDragDropAsync(DragEventArgs eventArgs)
    {
        if (eventArgs.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            // Dropped PDFs open as a new workspace when none is loaded; otherwise they are
            // appended.
            _dragSourceIndex = -1;
            if (IsInteractionBlocked || (eventArgs.AllowedEffect & DragDropEffects.Copy) == 0 ||
                !TryGetDroppedPdfs(eventArgs.Data, out string[]? pdfPaths)) return;
            if (_workspace == null) await OpenDroppedPdfsAsync(pdfPaths!);
            else await AppendPdfsAsync(pdfPaths!);
            return;
        }
        if (IsInteractionBlocked || !_viewerDocumentReady || (eventArgs.AllowedEffect & DragDropEffects.Move) == 0) return;
        if (_workspace is null || !TryGetDraggedPageIndices(eventArgs.Data, _workspace, out int[] fromIndices)) return;
        Point point = _pageList.PointToClient(new Point(eventArgs.X, eventArgs.Y));
        // A drop within 3 px of the last DragOver point reuses the target shown to the user;
        // otherwise the target is computed again from the drop point.
        bool reuseDropPreview = _lastSidebarDropPoint is { } previousPoint &&
            Math.Abs(previousPoint.X - point.X) <= 3 && Math.Abs(previousPoint.Y - point.Y) <= 3;
        bool createNewPdf = reuseDropPreview ? _newPdfDropActive : _pageList.NewPdfTargetAt(point);
        int insertionIndex = reuseDropPreview ? _pageList.InsertionIndex : _pageList.InsertionAt(point);
        int existingPdfDropTarget = reuseDropPreview
            ? _existingPdfDropTargetNumber : ExistingPdfDropTargetAt(point, insertionIndex);
        // The distinct source documents decide whether the drop changes anything.
        int[] sourceDocumentNumbers = fromIndices
            .Select(index => _workspace.Pages[index].SourceDocumentNumber).Distinct().ToArray();
        // The viewer preview is kept through the edit unless the drop is a no-op or targets a new
        // PDF; for example, the page at index 3 of document 2, dropped at slot 3 into document 2,
        // clears it.
        _retainViewerSidebarDropPreview = !createNewPdf &&
            (fromIndices.Length > 1 || insertionIndex != fromIndices[0] ||
             sourceDocumentNumbers.Length != 1 || existingPdfDropTarget != sourceDocumentNumbers[0]);
        // Drag state and the temporary new-PDF item are cleared before the edit, while the retain
        // flag keeps the preview.
        EndPageDrag();
        if (createNewPdf && fromIndices.Length < _workspace.PageCount)
        {
            await ApplyPageEditAsync(() => _workspace.CreateDocumentFromPages(fromIndices),
                fromIndices.Length == 1 ? "Seite als eigene PDF-Gruppe angelegt." : $"{fromIndices.Length} Seiten als eigene PDF-Gruppe angelegt.",
                fromIndices.Length);
            return;
        }
        // A new-PDF drop of all pages, a missing slot, or a missing target document ends here
        // without an edit.
        if (createNewPdf) return;
        if (insertionIndex < 0) return;
        if (existingPdfDropTarget <= 0) return;
        // A slot past the new-PDF target item is the end of the pages.
        await ApplyPageEditAsync(() => _workspace.MovePagesIntoDocument(
            fromIndices, Math.Min(insertionIndex, _workspace.PageCount), existingPdfDropTarget),
            fromIndices.Length == 1 ? "Seite verschoben – noch nicht gespeichert." : $"{fromIndices.Length} Seiten gemeinsam verschoben – noch nicht gespeichert.",
            fromIndices.Length);
        // When the viewer is not ready after the edit, the retained preview and its flag are left
        // as they are.
        if (!_viewerDocumentReady) return;
        _retainViewerSidebarDropPreview = false;
        ClearViewerSidebarDropPreview(true);
    }

    /// <summary>
    /// Async void wrappers for the commands: rotation passes -90 or 90 degrees, and moving passes a
    /// step of -1 or +1.
    /// </summary>
    private async void OpenOnClick(object? sender, EventArgs eventArgs) => await OpenFromDialogAsync();
    private async void SaveOnClick(object? sender, EventArgs eventArgs) => await SaveAsync(null, true);
    private async void SaveAsOnClick(object? sender, EventArgs eventArgs) => await SaveAsAsync();
    private async void PrintPreviewOnClick(object? sender, EventArgs eventArgs) => await ShowPrintPreviewAsync();
    private async void RotateLeftOnClick(object? sender, EventArgs eventArgs) => await RotateSelectedAsync(-90);
    private async void RotateRightOnClick(object? sender, EventArgs eventArgs) => await RotateSelectedAsync(90);
    private async void DeleteOnClick(object? sender, EventArgs eventArgs) => await DeleteSelectedAsync();
    private async void MoveUpOnClick(object? sender, EventArgs eventArgs) => await MoveSelectedAsync(-1);
    private async void MoveDownOnClick(object? sender, EventArgs eventArgs) => await MoveSelectedAsync(1);
    /// <summary>
    /// Commands and title are always refreshed; viewer navigation and selection sync are skipped
    /// while navigation is suppressed.
    /// </summary>
    private void PageListOnSelectedIndexChanged(object? sender, EventArgs eventArgs)
    {
        UpdateCommandState();
        UpdateTitle();
        if (_suppressPageNavigation) return;
        NavigateToSelectedPage();
        SyncViewerPageSelection();
    }
    private void PageListOnDragLeave(object? sender, EventArgs eventArgs) { ClearPageDropTarget(); }
    private void PageListOnGiveFeedback(object? sender, GiveFeedbackEventArgs eventArgs)
    {
        // The custom cursor is used only while a drag visual exists and the drop is allowed;
        // otherwise the default cursors apply.
        if (_pageDragVisual == null || eventArgs.Effect == DragDropEffects.None) return;

        eventArgs.UseDefaultCursors = false;
        // The cursor is set only when its handle differs, which avoids resetting it on every
        // feedback event.
        if (Cursor.Current?.Handle != _pageDragVisual.Cursor.Handle)
        {
            Cursor.Current = _pageDragVisual.Cursor;
        }
    }
    private async void PageListOnDragDrop(object? sender, DragEventArgs eventArgs) => await PageListOnDragDropAsync(eventArgs);

    /// <summary>
    /// Deletes the oldest preview files until two remain; with four files and successful deletes,
    /// two are removed.
    /// </summary>
    private void CleanupOldPreviewFiles()
    {
        while (_previewFiles.Count > 2)
        {
            string oldest = _previewFiles[0];
            // Stops early when the oldest file is the current preview or cannot be deleted, so the
            // list can stay above two.
            if (string.Equals(oldest, _currentPreviewPath, StringComparison.OrdinalIgnoreCase)
                || !TryDelete(oldest)) break;
            _previewFiles.RemoveAt(0);
        }
    }

    private void CleanupPreviewFiles()
    {
        // The WebView is disposed before the preview files and directory are deleted, and every
        // failure is ignored.
        try { _webView.Dispose(); }
        catch { }
        foreach (string path in _previewFiles) TryDelete(path);
        try { if (Directory.Exists(_previewDirectory)) Directory.Delete(_previewDirectory, true); }
        catch { }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and creates subfolders as needed; files
    /// missing from the source remain in the destination.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (string sourcePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(sourceDirectory, sourcePath);
            string destinationPath = Path.Combine(destinationDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(sourcePath, destinationPath, true);
        }
    }

    /// <summary>
    /// Uses a check, lock, recheck sequence: a cheap readiness test, an exclusive lock file shared
    /// across processes, then a second test, because another process may have finished copying
    /// while this one waited.
    /// </summary>
    private void PrepareViewerCache(string viewerAssetsDirectory)
    {
        CleanupStaleViewerCaches();
        string cachedViewerDirectory = Path.Combine(_viewerCacheDirectory, "viewer");
        string readyMarker = Path.Combine(_viewerCacheDirectory, "ready.txt");
        string expectedMarker = CreateViewerCacheMarker(viewerAssetsDirectory);
        if (IsViewerCacheReady(cachedViewerDirectory, readyMarker, expectedMarker)) return;

        Directory.CreateDirectory(_viewerCacheDirectory);
        string lockPath = Path.Combine(_viewerCacheDirectory, "prepare.lock");
        FileStream? preparationLock = null;
        // Up to 300 attempts spaced 100 ms apart, about 30 seconds, while another holder keeps the
        // lock open.
        for (int attempt = 0; attempt < 300 && preparationLock == null; attempt++)
        {
            try
            {
                preparationLock = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
        }
        if (preparationLock == null)
            throw new IOException("Die lokalen PDF-Anzeigedateien konnten nicht rechtzeitig vorbereitet werden.");

        using (preparationLock)
        {
            if (IsViewerCacheReady(cachedViewerDirectory, readyMarker, expectedMarker)) return;

            CopyDirectory(viewerAssetsDirectory, cachedViewerDirectory);
            // The marker is written only after the copy completes, so an interrupted copy never
            // looks ready.
            File.WriteAllText(readyMarker, expectedMarker);
        }
    }

    private static bool IsViewerCacheReady(string cachedViewerDirectory, string readyMarker, string expectedMarker)
    {
        try
        {
            // Ready means index.html exists in the cached folder and the marker text matches
            // exactly; IO and access errors count as not ready.
            return File.Exists(Path.Combine(cachedViewerDirectory, "index.html")) &&
                   File.Exists(readyMarker) &&
                   string.Equals(File.ReadAllText(readyMarker), expectedMarker, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string CreateViewerCacheMarker(string viewerAssetsDirectory)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The four asset files are hashed in this fixed order, and a missing file throws
        // FileNotFoundException.
        foreach (string fileName in new[] { "index.html", "viewer.css", "viewer.js", "control-pan.js" })
        {
            string sourcePath = Path.Combine(viewerAssetsDirectory, fileName);
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException($"Die lokale PDF-Anzeigedatei „{fileName}“ fehlt.", sourcePath);

            // Prefixing each file's name and a NUL byte ties every content block to its file in
            // the hash.
            hash.AppendData(Encoding.UTF8.GetBytes(fileName + "\0"));
            hash.AppendData(File.ReadAllBytes(sourcePath));
        }
        // The marker is the version, a newline, and the SHA-256 digest as upper-case hex.
        return ViewerCacheVersion + "\n" + Convert.ToHexString(hash.GetHashAndReset());
    }

    private void CleanupStaleViewerCaches()
    {
        // Every sibling of the current cache directory is treated as another version's cache.
        string? userRoot = Directory.GetParent(_viewerCacheDirectory)?.FullName;
        if (string.IsNullOrWhiteSpace(userRoot) || !Directory.Exists(userRoot)) return;

        foreach (string versionDirectory in Directory.EnumerateDirectories(userRoot))
        {
            string sessionsDirectory = Path.Combine(versionDirectory, "sessions");
            bool hasRunningSession = false;
            if (Directory.Exists(sessionsDirectory))
            {
                foreach (string sessionDirectory in Directory.EnumerateDirectories(sessionsDirectory))
                {
                    string sessionName = Path.GetFileName(sessionDirectory);
                    int separatorIndex = sessionName.IndexOf('-');
                    // Session folders are named by process id, optionally followed by a hyphen and
                    // more text; "1234-x" gives 1234, and a name starting with a hyphen is parsed
                    // whole.
                    string processIdText = separatorIndex > 0 ? sessionName[..separatorIndex] : sessionName;
                    if (int.TryParse(processIdText, out int processId) && IsProcessRunning(processId))
                    {
                        hasRunningSession = true;
                    }
                    else
                    {
                        // Sessions of exited or unparsable processes are deleted, including those
                        // in the current directory.
                        TryDeleteDirectory(sessionDirectory);
                    }
                }
            }

            // Other directories are removed only when none of their sessions belongs to a running
            // process.
            if (!string.Equals(versionDirectory, _viewerCacheDirectory, StringComparison.OrdinalIgnoreCase) &&
                !hasRunningSession)
            {
                TryDeleteDirectory(versionDirectory);
            }
        }
    }

    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            // Any failure, including an unknown process id, counts as not running.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDeleteDirectory(string directoryPath)
    {
        // Deletes the directory recursively and ignores every failure.
        try { if (Directory.Exists(directoryPath)) Directory.Delete(directoryPath, true); }
        catch { }
    }

    private static bool TryDelete(string path)
    {
        // Returns true also when the file is already absent; false only when deletion throws.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch { return false; }
    }

    private static void WritePerformanceLog(string measurement)
    {
        try
        {
            string dataRoot = AppPaths.DataRoot;
            Directory.CreateDirectory(dataRoot);
            // Appends one line per measurement with a local timestamp to the millisecond; failures
            // are ignored so logging never interrupts the caller.
            File.AppendAllText(Path.Combine(dataRoot, "calteFen-performance.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {measurement}{Environment.NewLine}");
        }
        catch { }
    }
}
