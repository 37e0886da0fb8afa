/*
 * Builds and runs the main window: a sidebar page list on the left and a WebView2 viewer on the
 * right, plus toolbar, menu, status bar and tray icon. The open document lives in _workspace;
 * RefreshPageList copies its pages into the sidebar, ShowPreviewFileAsync writes a preview file
 * and tells the viewer by script to open it, and SyncViewerPresentationAsync then sends the page
 * keys and group colours. ApplyViewerPageSelection and ApplyViewerPdfSelection carry the viewer's
 * marks back into the sidebar. The busy and print flags block commands through
 * IsInteractionBlocked, and SetBusy(false) runs a close that was held back while an action ran.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace CalteFen;

/// <summary>
/// The window itself: its controls and fields, the wiring of every handler, the sidebar drawing,
/// and the state helpers the other parts of the form use.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shared by the window title, the tray icon text and the message box captions, and reset as
    /// the title whenever no document is open.
    /// </summary>
    private const string AppTitle = "calteFen";

    private readonly SidebarPageList _pageList;
    private readonly WebView2 _webView;
    private readonly Label _viewerMessage;
    private readonly ToolStrip _toolbar;
    private readonly MenuStrip _menu;
    private readonly ToolStripStatusLabel _statusLabel;
    private readonly ToolStripStatusLabel _pageStatusLabel;
    private readonly NotifyIcon _notifyIcon;
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Starts as an empty strip so ShowPageMenu can dispose the previous menu without a null check,
    /// even on the first opening.
    /// </summary>
    private ContextMenuStrip _pageMenu = new();

    private readonly string? _initialFilePath;
    private readonly bool _startHidden;
    private readonly Stopwatch _startupStopwatch = Stopwatch.StartNew();
    private Stopwatch? _documentOpenStopwatch;

    /// <summary>
    /// Null means no PDF is open; the title, the status text and every command check test for it.
    /// </summary>
    private PdfWorkspace? _workspace;
    private bool _busy;
    private bool _webViewReady;
    /// <summary>
    /// Cleared by ShowPreviewFileAsync before each new document is sent, so editing, saving and
    /// printing stay disabled until it is true again.
    /// </summary>
    private bool _viewerDocumentReady;
    private bool _viewerHasEdits;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the shell does not run inline inside
    /// whatever completes it; a false result makes ShowPreviewFileAsync throw instead of writing a
    /// preview.
    /// </summary>
    private readonly TaskCompletionSource<bool> _viewerShellReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _viewerPresentationReady = Task.CompletedTask;
    private int[] _viewerLogicalOrder = Array.Empty<int>();
    private bool _recoverViewerAfterFailure;
    private bool _tileView;

    /// <summary>
    /// Drag state of the sidebar and the viewer; the index fields use -1 for none and the arrays
    /// stay empty when nothing is dragged.
    /// </summary>
    private bool _viewerPageDragActive;
    private bool _pageDragActive;
    private PageDragVisual? _pageDragVisual;
    private Point _dragStart;
    private int _dragSourceIndex = -1;
    private int[] _dragPageIndices = Array.Empty<int>();
    private DragMouseWheelHook? _dragMouseWheelHook;
    private long _lastDragScroll;
    private Point? _lastSidebarDropPoint;
    private bool _newPdfDropActive;
    /// <summary>
    /// The group number whose header PageListOnDrawItem outlines as drop target; it is only drawn
    /// while _pageDragActive is set.
    /// </summary>
    private int _existingPdfDropTargetNumber = -1;
    private bool _retainViewerSidebarDropPreview;
    private int[] _viewerPreviewSourceIndices = Array.Empty<int>();
    private int _viewerPreviewInsertionIndex = -1;
    private int _viewerPreviewTargetDocumentNumber = -1;
    /// <summary>
    /// Set while ApplyViewerPageSelection changes the sidebar selection, so that change is not sent
    /// back to the viewer as a navigation.
    /// </summary>
    private bool _suppressPageNavigation;

    /// <summary>
    /// Group numbers marked in the viewer; their sidebar headers are drawn darker and outlined.
    /// </summary>
    private readonly HashSet<int> _selectedPdfDocumentNumbers = new();
    /// <summary>
    /// The page and group the context menu works on, -1 when none; CanEditContextPage also requires
    /// _pageContextTargetValid.
    /// </summary>
    private int _contextPageIndex = -1;
    private int _contextPdfDocumentNumber = -1;
    private bool _pageContextTargetValid;
    private int[]? _pendingViewerPageSelection;

    /// <summary>
    /// Each pending exchange with the viewer is a completion source waiting for its answer; three
    /// of them are paired with a token string.
    /// </summary>
    private TaskCompletionSource<string>? _pendingDownload;
    private string? _pendingDownloadPath;
    private string? _pendingDownloadToken;
    private TaskCompletionSource<bool>? _pendingViewerClose;
    private string? _pendingViewerCloseToken;
    private TaskCompletionSource<PrintPreparationInfo>? _pendingPrintPreparation;
    private string? _pendingPrintPreparationToken;
    private TaskCompletionSource<bool>? _pendingMergeViewerLoad;
    /// <summary>
    /// Counts toward IsInteractionBlocked, so commands wait while the print preview is open.
    /// </summary>
    private bool _printUiOpen;

    private readonly string _viewerCacheDirectory;
    private readonly string _previewDirectory;
    private readonly string _webViewUserDataDirectory;
    /// <summary>
    /// ShowPreviewFileAsync records every preview file written here before calling
    /// CleanupOldPreviewFiles.
    /// </summary>
    private readonly List<string> _previewFiles = new();
    private string? _currentPreviewPath;
    private string? _currentDocumentUrl;

    private readonly Queue<string> _externalOpenQueue = new();
    private bool _processingExternalOpenQueue;
    private bool _exitRequested;
    private bool _closeAfterSuccessfulSave;
    /// <summary>
    /// Consumed by TryRunPendingBackgroundClose, which clears it before queueing the close.
    /// </summary>
    private bool _backgroundCloseRequested;
    private bool _backgroundDocumentCloseInProgress;
    private bool _updateCheckRunning;

    /// <summary>Replaces the merge error message box when set.</summary>
    internal Action<Exception>? MergeErrorForTest { get; set; }

    internal double LastPageEditMillisecondsForTest { get; private set; }

    /// <summary>
    /// The controls are created and wired here; the form stays invisible until the Shown handler
    /// runs.
    /// </summary>
    internal MainForm(string? initialFilePath, bool startHidden)
    {
        _initialFilePath = initialFilePath;
        _startHidden = startHidden;
        // The viewer cache has one subfolder per ViewerCacheVersion below AppPaths.ViewerCache.
        _viewerCacheDirectory = Path.Combine(AppPaths.ViewerCache, ViewerCacheVersion);
        // Session folders are named "<process id>-<guid>", which CleanupStaleViewerCaches reads back.
        _previewDirectory = Path.Combine(_viewerCacheDirectory, "sessions", $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        _webViewUserDataDirectory = AppPaths.WebViewUserData;

        Text = AppTitle;
        Size = new Size(1200, 850);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        AllowDrop = true;
        // Shown decides: visible for a direct start, hidden for --prewarm.
        Opacity = 0;
        // Together with Opacity 0 the window neither shows nor gets a taskbar button before Shown
        // decides.
        ShowInTaskbar = false;

        // Set as MainMenuStrip so the form treats it as its main menu.
        _menu = CreateMenu();
        MainMenuStrip = _menu;

        _toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        // UpdateCommandState matches these button texts literally, so renaming one changes which
        // rule enables it.
        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            CreateToolbarButton("Öffnen", "PDF öffnen (Strg+O)", OpenOnClick),
            CreateToolbarButton("Speichern", "PDF speichern (Strg+S)", SaveOnClick),
            CreateToolbarButton("Speichern unter", "PDF unter neuem Namen speichern (Strg+Umschalt+S)", SaveAsOnClick),
            CreateToolbarButton("Drucken", "Druckvorschau öffnen (Strg+P)", PrintPreviewOnClick),
            new ToolStripSeparator(),
            CreateToolbarButton("⟲ Links", "Seite nach links drehen", RotateLeftOnClick),
            CreateToolbarButton("⟳ Rechts", "Seite nach rechts drehen", RotateRightOnClick),
            CreateToolbarButton("Löschen", "Seite löschen (Entf)", DeleteOnClick),
            CreateToolbarButton("▲ Nach oben", "Seite nach oben verschieben (Strg+Pfeil oben)", MoveUpOnClick),
            CreateToolbarButton("▼ Nach unten", "Seite nach unten verschieben (Strg+Pfeil unten)", MoveDownOnClick)
        });

        // Variable owner drawing lets MeasureItem give a group's first row extra height for its
        // header; MultiExtended allows Shift and Ctrl selection of several pages.
        _pageList = new SidebarPageList
        {
            Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawVariable,
            SelectionMode = SelectionMode.MultiExtended,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            AllowDrop = true
        };
        _pageList.MeasureItem += PageListOnMeasureItem;
        _pageList.DrawItem += PageListOnDrawItem;
        _pageList.MouseDown += PageListOnMouseDown;
        _pageList.MouseMove += PageListOnMouseMove;
        _pageList.MouseUp += PageListOnMouseUp;
        _pageList.MouseWheel += PageListOnMouseWheel;
        _pageList.SelectedIndexChanged += PageListOnSelectedIndexChanged;
        _pageList.DragOver += PageListOnDragOver;
        _pageList.DragDrop += PageListOnDragDrop;
        _pageList.DragLeave += PageListOnDragLeave;
        _pageList.GiveFeedback += PageListOnGiveFeedback;

        // Both the viewer and its message label accept drops, so files can land on whichever one
        // is in front.
        _webView = new WebView2 { Dock = DockStyle.Fill, AllowDrop = true };
        _viewerMessage = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(82, 86, 89),
            ForeColor = Color.White,
            Text = "PDF-Anzeige wird gestartet …",
            AllowDrop = true
        };
        // The message label starts in front of the viewer; ShowPreviewFileAsync brings the WebView
        // to the front once a document is sent.
        var viewerPanel = new Panel { Dock = DockStyle.Fill };
        viewerPanel.Controls.Add(_webView);
        viewerPanel.Controls.Add(_viewerMessage);
        _viewerMessage.BringToFront();

        // FixedPanel.Panel1 keeps the sidebar width when the window is resized.
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(_pageList);
        split.Panel2.Controls.Add(viewerPanel);

        _statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = "Bereit." };
        _pageStatusLabel = new ToolStripStatusLabel { Text = "Keine PDF" };
        var statusStrip = new StatusStrip();
        statusStrip.Items.AddRange(new ToolStripItem[] { _statusLabel, _pageStatusLabel });

        // The filling split is added first, so it takes the space left over once the docked strips
        // have been laid out.
        Controls.Add(split);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(statusStrip);
        split.SplitterDistance = 250;

        // The tray menu stays reachable while the window is hidden in the background.
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Fenster anzeigen", null, OnShowWindowClicked);
        trayMenu.Items.Add("Beenden", null, OnExitClicked);
        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = AppTitle,
            ContextMenuStrip = trayMenu,
            Visible = true
        };
        _notifyIcon.DoubleClick += OnTrayIconDoubleClick;

        // Files may be dropped anywhere on the window: on the form, the viewer or its message.
        foreach (var dropTarget in new Control[] { this, _webView, _viewerMessage })
        {
            // Every drop target shares the same enter and drop handlers.
            dropTarget.DragEnter += MainFormOnDragEnter;
            dropTarget.DragDrop += OnMainDragDrop;
        }
        // A left mouse button press on the viewer, its message or the bars goes to
        // ClosePageContextMenuOnLeftClick.
        foreach (var control in new Control[] { _webView, _viewerMessage, _toolbar, _menu, statusStrip })
            control.MouseDown += ClosePageContextMenuOnLeftClick;

        // Shown, FormClosing and FormClosed drive the start and the end of the window's life.
        Shown += MainFormOnShown;
        FormClosing += MainFormOnFormClosing;
        FormClosed += OnFormClosed;
        // With no workspace yet, only Öffnen ends up enabled, and the Seite menu starts disabled.
        UpdateCommandState();
    }

    /// <summary>
    /// Mono's Windows Forms has no Control.DeviceDpi; the screen resolution of the window's
    /// graphics is the same value.
    /// </summary>
    private new int DeviceDpi
    {
        // A graphics object is created and disposed on every read; its horizontal resolution is
        // rounded, so 96.0 gives 96 and 144.0 gives 144.
        get
        {
            using var graphics = CreateGraphics();
            return (int)Math.Round(graphics.DpiX);
        }
    }

    /// <summary>
    /// Mono's Form asks for a visible window whenever its handle is recreated, as ShowInTaskbar
    /// does in HideInBackground, even while the form is hidden; Windows leaves it hidden.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // The visible style bit is cleared only while a hidden form's handle is being
            // recreated; a normal creation keeps the base style.
            if (RecreatingHandle && !Visible)
                parameters.Style &= ~0x10000000; // WS_VISIBLE
            return parameters;
        }
    }

    /// <summary>True while an action runs or the print preview is open; commands then wait.</summary>
    private bool IsInteractionBlocked => _busy || _printUiOpen;

    /// <summary>
    /// Sets the wait cursor and the command state together, so buttons are disabled for as long as
    /// the action runs.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        UseWaitCursor = busy;
        if (status is not null)
            SetStatus(status);
        UpdateCommandState();
        // A close that arrived while the action ran is carried out now.
        if (!busy)
            TryRunPendingBackgroundClose();
    }

    private void SetStatus(string text) => _statusLabel.Text = text;

    /// <summary>
    /// The title shows "*" before the file name while there are unsaved changes, for example
    /// "*report.pdf – calteFen".
    /// </summary>
    private void UpdateTitle()
    {
        if (_workspace is null)
        {
            Text = AppTitle;
            _pageStatusLabel.Text = "Keine PDF";
            return;
        }
        // Unsaved changes show as "*" in front of the file name.
        Text = $"{(_workspace.IsDirty ? "*" : "")}{_workspace.FileName} – {AppTitle}";
        // With 10 pages: three rows selected gives "3 Seiten markiert von 10", only row 4 gives
        // "Seite 5 von 10", and no page selected gives "10 Seiten".
        var selected = _pageList.SelectedIndices.Count;
        _pageStatusLabel.Text = _pageList.SelectedIndex >= 0 && _pageList.SelectedIndex < _workspace.PageCount
            ? (selected > 1
                ? $"{selected} Seiten markiert von {_workspace.PageCount}"
                : $"Seite {_pageList.SelectedIndex + 1} von {_workspace.PageCount}")
            : $"{_workspace.PageCount} Seiten";
    }

    /// <summary>
    /// Öffnen needs only that no action runs; Speichern, Speichern unter and Drucken need a loaded
    /// document; every other button, including the separator, needs an editable selected page.
    /// </summary>
    private void UpdateCommandState()
    {
        var documentReady = !IsInteractionBlocked && _viewerDocumentReady && _workspace is not null;
        var canEdit = CanEditSelectedPage();
        foreach (ToolStripItem item in _toolbar.Items)
            item.Enabled = item.Text switch
            {
                "Öffnen" => !IsInteractionBlocked,
                "Speichern" or "Speichern unter" or "Drucken" => documentReady,
                _ => canEdit
            };
        // The Seite menu works on the selected page; Datei stays open for Öffnen and Beenden.
        _menu.Items[1].Enabled = canEdit;
    }

    /// <summary>
    /// SelectedIndex is the first selected row; a row at or past PageCount, such as a drop target
    /// row, fails the check.
    /// </summary>
    private bool CanEditSelectedPage() =>
        !IsInteractionBlocked && _viewerDocumentReady && _workspace is not null &&
        _pageList.SelectedIndex >= 0 && _pageList.SelectedIndex < _workspace.PageCount;

    private bool CanEditContextPage() =>
        !IsInteractionBlocked && _viewerDocumentReady && _workspace is not null && _pageContextTargetValid &&
        _contextPageIndex >= 0 && _contextPageIndex < _workspace.PageCount;

    /// <summary>
    /// Returns while an action still runs; SetBusy(false) calls it again when that action ends.
    /// </summary>
    private void TryRunPendingBackgroundClose()
    {
        if (!_backgroundCloseRequested || IsInteractionBlocked || IsDisposed || !IsHandleCreated)
            return;
        // The flag is cleared before queueing, so a second call does not queue a second Close.
        _backgroundCloseRequested = false;
        // BeginInvoke lets the current handler finish before Close runs.
        BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Saves through SaveDocumentCoreAsync: in place, or to saveAsPath. Ctrl+S and Datei >
    /// Speichern name the user's command (saveAs: true) and write in place like the viewer's
    /// shortcut and the save before closing.
    /// </summary>
    private Task SaveAsync(string? saveAsPath = null, bool overwrite = true, bool saveAs = false) =>
        SaveDocumentCoreAsync(saveAsPath, overwrite);

    /// <summary>
    /// A thin wrapper that supplies the standard unsaved-changes question.
    /// </summary>
    private Task<bool> ConfirmDiscardChangesAsync() =>
        ConfirmSaveChangesAsync("Die aktuelle PDF enthält ungespeicherte Änderungen.\n\nVorher speichern?");

    /// <summary>
    /// True when the document may be dropped: it had no changes, the user declined to save, or the
    /// save succeeded. False when the user cancelled or the save failed.
    /// </summary>
    private async Task<bool> ConfirmSaveChangesAsync(string message)
    {
        // The property pattern also matches a null workspace, so having no document counts as
        // nothing to save.
        if (_workspace is not { IsDirty: true })
            return true;
        var answer = MessageBox.Show(this, message, AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (answer == DialogResult.Cancel)
            return false;
        if (answer == DialogResult.No)
            return true;
        // Yes saves in place through SaveAsync.
        await SaveAsync();
        // IsDirty is checked again, so a save that left the changes unsaved gives false and the
        // caller keeps the document.
        return _workspace is not { IsDirty: true };
    }

    private void ShowOpenError(Exception exception)
    {
        MessageBox.Show(
            this,
            "Die PDF konnte nicht geöffnet werden.\n\n" + exception.Message,
            AppTitle + " – PDF öffnen",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        SetStatus("PDF konnte nicht geöffnet werden.");
    }

    private void ShowSaveError(Exception exception)
    {
        MessageBox.Show(
            this,
            "Die PDF konnte nicht gespeichert werden.\n\n" + exception.Message,
            AppTitle + " – Speichern nicht möglich",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        SetStatus("Speichern fehlgeschlagen – die PDF bleibt unverändert geöffnet.");
    }

    /// <summary>
    /// Both overloads differ only in how the preview file is written: a copy of the file on disk or
    /// the bytes in memory.
    /// </summary>
    private Task ShowOriginalFileAsync(string filePath, int page) =>
        ShowPreviewFileAsync(previewPath => File.Copy(filePath, previewPath), page);

    private Task ShowPreviewAsync(byte[] pdf, int page) =>
        ShowPreviewFileAsync(previewPath => File.WriteAllBytes(previewPath, pdf), page);

    /// <summary>
    /// Writes the PDF as a new preview file into this session's folder, which the virtual host
    /// serves, and asks the viewer to show it; the viewer answers with "loaded" or "error".
    /// </summary>
    private async Task ShowPreviewFileAsync(Action<string> writePreview, int page)
    {
        // Waits for the viewer shell to start; if it reported failure, nothing is written.
        if (!await _viewerShellReady.Task)
            throw new InvalidOperationException("Die PDF-Anzeige ist nicht verfügbar.");
        Directory.CreateDirectory(_previewDirectory);
        // A fresh GUID name gives every preview its own file and URL within the session folder.
        var previewPath = Path.Combine(_previewDirectory, "preview-" + Guid.NewGuid().ToString("N") + ".pdf");
        // The file is written on a pool thread, keeping the UI responsive for large PDFs.
        await Task.Run(() => writePreview(previewPath));
        _previewFiles.Add(previewPath);
        _currentPreviewPath = previewPath;
        _currentDocumentUrl = "https://caltefen.local/sessions/" + Path.GetFileName(_previewDirectory) + "/" +
            Path.GetFileName(previewPath);
        // Commands are disabled until the viewer reports the new document ready.
        _viewerDocumentReady = false;
        UpdateCommandState();
        // Puts the WebView above the startup message label.
        _webView.BringToFront();
        // The URL is serialized as a JSON string so it arrives as a quoted and escaped script
        // literal; the 0-based page becomes 1-based, and a negative page opens page 1.
        await _webView.ExecuteScriptAsync(
            $"window.caltefenOpen({JsonSerializer.Serialize(_currentDocumentUrl)}, {Math.Max(0, page) + 1});");
        CleanupOldPreviewFiles();
    }

    /// <summary>
    /// One key per page in the form "identity:source index:rotation", so a rotated page gets a key
    /// different from its unrotated self.
    /// </summary>
    private string PageKeysJson() =>
        JsonSerializer.Serialize(_workspace!.Pages
            .Select(page => $"{_workspace.PreviewIdentity}:{page.SourceIndex}:{page.RotationDelta}"));

    /// <summary>One entry per page: its PDF group number, the group colour and the source file name.</summary>
    private string SerializeViewerPageGroups() =>
        JsonSerializer.Serialize((_workspace?.Pages ?? Array.Empty<PageState>()).Select(page => new
        {
            document = page.SourceDocumentNumber,
            color = ColorTranslator.ToHtml(GroupColor(page.SourceDocumentNumber)),
            name = page.SourceFileName
        }));

    /// <summary>
    /// The number is clamped to at least 1 and wraps around the palette: group 1 uses the first
    /// colour, and group 0 or below also does.
    /// </summary>
    private static Color GroupColor(int documentNumber) =>
        PageGroupColors[(Math.Max(1, documentNumber) - 1) % PageGroupColors.Length];

    /// <summary>Sends the page keys, the PDF groups and the marks of the shown document to the viewer.</summary>
    private async Task SyncViewerPresentationAsync()
    {
        // Returns quietly until both the viewer and a document are ready.
        if (!_webViewReady || !_viewerDocumentReady || _workspace is null || _webView.CoreWebView2 is null)
            return;
        // The optional call does nothing if the viewer script has not defined the function.
        await _webView.ExecuteScriptAsync(
            $"window.caltefenSetPresentation?.({PageKeysJson()}, {SerializeViewerPageGroups()});");
        await SyncViewerSelectionOnlyAsync();
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, and the caller does not wait for the viewer.
    /// </summary>
    private void SyncViewerPageSelection() => _ = SyncViewerSelectionOnlyAsync();

    private void NavigateToSelectedPage()
    {
        // Sends the first selected row as a 1-based page number, with the same readiness checks as
        // SyncViewerPresentationAsync.
        if (!_webViewReady || !_viewerDocumentReady || _webView.CoreWebView2 is null || _pageList.SelectedIndex < 0)
            return;
        _ = _webView.ExecuteScriptAsync($"window.caltefenGoToPage?.({_pageList.SelectedIndex + 1});");
    }

    /// <summary>Selects the viewer's 1-based pages in the sidebar without navigating the viewer back.</summary>
    private void ApplyViewerPageSelection(IEnumerable<int> pages)
    {
        // The flag is reset in finally, so an exception cannot leave sidebar navigation switched
        // off.
        _suppressPageNavigation = true;
        try
        {
            _pageList.ClearSelected();
            foreach (var page in pages.Distinct())
            {
                // Page 0, numbers past the list and rows that are not PageState, such as a drop
                // target, are skipped; Distinct avoids selecting a row twice.
                if (page >= 1 && page <= _pageList.Items.Count && _pageList.Items[page - 1] is PageState)
                    _pageList.SetSelected(page - 1, true);
            }
        }
        finally
        {
            _suppressPageNavigation = false;
        }
        UpdateCommandState();
        UpdateTitle();
    }

    /// <summary>
    /// Replaces the marked groups with the viewer's list and repaints the headers.
    /// </summary>
    private void ApplyViewerPdfSelection(IEnumerable<int> documents)
    {
        _selectedPdfDocumentNumbers.Clear();
        foreach (var document in documents)
            _selectedPdfDocumentNumbers.Add(document);
        _pageList.Invalidate();
        var count = ValidSelectedPdfDocumentNumbers().Count;
        // When the count is zero, the status text is left as it was.
        if (count > 0)
            SetStatus(count == 1 ? "1 PDF markiert – mit Strg weitere auswählen." : $"{count} PDFs markiert – Rechtsklick zum Zusammenführen.");
    }

    /// <summary>
    /// Rebuilds every row from _workspace and selects one; with 5 pages, index 7 selects row 4 and
    /// index -1 selects row 0, and an empty list selects nothing.
    /// </summary>
    private void RefreshPageList(int selectedIndex)
    {
        _pageList.BeginUpdate();
        try
        {
            // BeginUpdate and EndUpdate around the rebuild avoid a repaint for each added row.
            _pageList.Items.Clear();
            if (_workspace is not null)
                _pageList.Items.AddRange(_workspace.Pages.Cast<object>().ToArray());
            // Each row is measured again at its new index: Windows does so for the new items, Mono
            // keeps a height with its item object until the owner-drawn list is refreshed.
            _pageList.Refresh();
        }
        finally
        {
            _pageList.EndUpdate();
        }
        if (_pageList.Items.Count > 0)
            _pageList.SetSelected(Math.Clamp(selectedIndex, 0, _pageList.Items.Count - 1), true);
        UpdateCommandState();
        UpdateTitle();
    }

    /// <summary>
    /// A page starts a group when it is the first page or its group number differs from the page
    /// before; for group numbers [1, 1, 2], indices 0 and 2 start groups.
    /// </summary>
    private bool IsGroupStart(int index) =>
        _workspace is not null && index >= 0 && index < _workspace.PageCount &&
        (index == 0 || _workspace.Pages[index - 1].SourceDocumentNumber != _workspace.Pages[index].SourceDocumentNumber);

    /// <summary>A group's first page carries the group header above its page row.</summary>
    private int PageListItemBaseHeight(int index) =>
        index >= 0 && index < _pageList.Items.Count && _pageList.Items[index] is NewPdfDropTarget
            ? SidebarPageList.GroupHeaderHeight
            : IsGroupStart(index) ? SidebarPageList.GroupHeaderHeight + SidebarPageList.PageRowHeight : SidebarPageList.PageRowHeight;

    /// <summary>
    /// The header is the content area minus the page row at its bottom; rows without a header get
    /// zero height.
    /// </summary>
    private Rectangle GroupHeaderBounds(int index)
    {
        var content = _pageList.ContentBounds(index, _pageList.GetItemRectangle(index));
        return new Rectangle(content.Left, content.Top, content.Width, Math.Max(0, content.Height - SidebarPageList.PageRowHeight));
    }

    /// <summary>
    /// Returns -1 unless the point is on the header part of a group's first row.
    /// </summary>
    private int PdfGroupHeaderIndexAt(Point point)
    {
        var index = _pageList.PageItemIndexAt(point);
        return IsGroupStart(index) && GroupHeaderBounds(index).Contains(point) ? index : -1;
    }

    private string GroupHeaderText(int index)
    {
        var page = _workspace!.Pages[index];
        return $"PDF {page.SourceDocumentNumber} – {page.SourceFileName}";
    }

    /// <summary>Like PdfGroupHeaderIndexAt, but only where the header's text is drawn.</summary>
    private int PdfGroupHeaderTextIndexAt(Point point)
    {
        // The text area starts 8 pixels into the header and is no wider than the measured text, so
        // clicks on the empty part of the header fall outside it.
        var index = PdfGroupHeaderIndexAt(point);
        if (index < 0)
            return -1;
        var header = GroupHeaderBounds(index);
        var textSize = TextRenderer.MeasureText(GroupHeaderText(index), _pageList.Font);
        var text = new Rectangle(header.Left + 8, header.Top, Math.Min(textSize.Width, header.Width - 8), header.Height);
        return text.Contains(point) ? index : -1;
    }

    /// <summary>
    /// Row heights come from PageListItemBaseHeight, so header rows are taller.
    /// </summary>
    private void PageListOnMeasureItem(object? sender, MeasureItemEventArgs eventArgs) =>
        eventArgs.ItemHeight = PageListItemBaseHeight(eventArgs.Index);

    /// <summary>
    /// Draws a page row, below a coloured PDF group header for a group's first page, or the
    /// "PDF n" new-group target while pages are dragged.
    /// </summary>
    private void PageListOnDrawItem(object? sender, DrawItemEventArgs eventArgs)
    {
        // Mono and Windows can ask to draw an index outside the list; such calls draw nothing.
        if (eventArgs.Index < 0 || eventArgs.Index >= _pageList.Items.Count)
            return;
        var graphics = eventArgs.Graphics;
        var content = _pageList.ContentBounds(eventArgs.Index, eventArgs.Bounds);
        using var textBrush = new SolidBrush(Color.FromArgb(35, 41, 52));
        var item = _pageList.Items[eventArgs.Index];
        // The new-group target is a dashed box, drawn blue while a drop over it is active and grey
        // otherwise.
        if (item is NewPdfDropTarget target)
        {
            var box = Rectangle.Inflate(content, -6, -5);
            using var fill = new SolidBrush(_newPdfDropActive ? Color.FromArgb(220, 235, 255) : Color.FromArgb(245, 246, 248));
            using var border = new Pen(_newPdfDropActive ? Color.FromArgb(0, 95, 184) : Color.Gray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            graphics.FillRectangle(fill, box);
            graphics.DrawRectangle(border, box);
            // The target's own text is placed in front of the drop hint.
            TextRenderer.DrawText(graphics, target + " – hier ablegen für eine neue PDF", Font, box, textBrush.Color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        if (item is not PageState page)
            return;

        var documentNumber = page.SourceDocumentNumber;
        var groupColor = GroupColor(documentNumber);
        // The page row sits at the bottom of the content; a header, if any, fills the space above
        // it.
        var row = new Rectangle(content.Left, content.Bottom - SidebarPageList.PageRowHeight, content.Width, SidebarPageList.PageRowHeight);
        if (IsGroupStart(eventArgs.Index))
        {
            var header = new Rectangle(content.Left, content.Top, content.Width, row.Top - content.Top);
            var marked = _selectedPdfDocumentNumbers.Contains(documentNumber);
            // The drop outline is only drawn while pages are being dragged.
            var dropTarget = _pageDragActive && _existingPdfDropTargetNumber == documentNumber;
            // A marked group's header is darkened by 10 percent and outlined in the same blue as
            // the drop target.
            using var headerFill = new SolidBrush(marked ? ControlPaint.Dark(groupColor, 0.1f) : groupColor);
            graphics.FillRectangle(headerFill, header);
            if (marked || dropTarget)
            {
                using var outline = new Pen(Color.FromArgb(0, 95, 184), 2);
                graphics.DrawRectangle(outline, Rectangle.Inflate(header, -1, -1));
            }
            using var headerFont = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(graphics, GroupHeaderText(eventArgs.Index), headerFont,
                new Rectangle(header.Left + 8, header.Top, header.Width - 12, header.Height), textBrush.Color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        var selected = (eventArgs.State & DrawItemState.Selected) != 0;
        // Unselected rows show the group colour at half opacity, selected rows a solid blue with
        // white text.
        using (var rowFill = new SolidBrush(selected ? Color.FromArgb(0, 95, 184) : Color.FromArgb(128, groupColor)))
            graphics.FillRectangle(rowFill, row);
        using (var stripe = new SolidBrush(ControlPaint.Dark(groupColor, 0.2f)))
            graphics.FillRectangle(stripe, new Rectangle(row.Left, row.Top, 4, row.Height));
        // Only rotated pages get the suffix, for example "  ↻ 90°".
        var rotation = page.RotationDelta != 0 ? $"  ↻ {page.RotationDelta}°" : "";
        // The first number is the position in the document; the bracketed number is the page's
        // DisplayNumber.
        TextRenderer.DrawText(graphics, $"Seite {eventArgs.Index + 1}   [{page.DisplayNumber}]{rotation}", Font,
            new Rectangle(row.Left + 14, row.Top, row.Width - 18, row.Height), selected ? Color.White : textBrush.Color,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private void PageListOnMouseUp(object? sender, MouseEventArgs eventArgs)
    {
        // The menu opens only when an earlier mouse press recorded a valid context target.
        if (eventArgs.Button == MouseButtons.Right && _pageContextTargetValid)
            ShowPageMenu(_pageList, eventArgs.Location);
    }

    /// <summary>
    /// The coordinates are rounded to whole pixels; a missing x or y counts as 0.
    /// </summary>
    private void ShowViewerPageContextMenu(JsonElement message)
    {
        // The viewer gives the point in its client coordinates.
        var x = message.TryGetProperty("x", out var xElement) ? (int)Math.Round(xElement.GetDouble()) : 0;
        var y = message.TryGetProperty("y", out var yElement) ? (int)Math.Round(yElement.GetDouble()) : 0;
        ShowPageMenu(_webView, new Point(x, y));
    }

    /// <summary>
    /// Builds the page menu anew for each opening; its Opening handler decides which items show.
    /// </summary>
    private void ShowPageMenu(Control owner, Point location)
    {
        // The previous menu is disposed before a new one is built, so only one page menu exists at
        // a time.
        _pageMenu.Dispose();
        var menu = new ContextMenuStrip();
        var savePdfItem = menu.Items.Add("PDF speichern unter …", null, OnSaveContextPdfClick);
        var createSelectedPdfItem = menu.Items.Add("Markierte PDFs als neue PDF-Gruppe anlegen", null, OnCreatePdfFromSelectedClick);
        var saveSelectedPdfsItem = menu.Items.Add("Markierte PDFs speichern unter …", null, OnSaveSelectedPdfsClick);
        var createPagesItem = menu.Items.Add("Seiten als neues PDF anlegen", null, OnCreateSelectedPagesClick);
        var savePagesItem = menu.Items.Add("Seiten als neues PDF speichern …", null, OnSaveSelectedPagesClick);
        var deletePageItem = menu.Items.Add("Seite löschen", null, OnDeletePageClick);
        // The opening handler gets references to every item so it can decide which ones show for
        // the current target.
        menu.Opening += new PageMenuOpeningHandler
        {
            savePdfItem = savePdfItem,
            createSelectedPdfItem = createSelectedPdfItem,
            saveSelectedPdfsItem = saveSelectedPdfsItem,
            createPagesItem = createPagesItem,
            savePagesItem = savePagesItem,
            deletePageItem = deletePageItem,
            Owner = this
        }.OnOpening;
        // Disposed once the clicked item's handler has run.
        menu.Closed += (closedSender, closedEventArgs) => BeginInvoke(() => OnPageMenuClosed(closedSender, closedEventArgs));
        // Kept in the field so the next ShowPageMenu call can dispose it.
        _pageMenu = menu;
        menu.Show(owner, location);
    }

    /// <summary>
    /// Native window calls used to show the window and bring it to the front.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
