/*
 * Drives one running MainForm, shared through the AppSession fixture, through the program's user
 * jobs and checks each result in the workspace, the sidebar, the viewer page, the recorded message
 * boxes or a saved file read back as text. Because the form and its state outlive each test, the
 * constructor resets the session's answers, dialog handler, merge error seam and message record
 * before every test. Steps go through AppSession: Call runs MainForm's private methods on the UI
 * thread, Post injects messages as if the viewer page had sent them, and xdotool moves the real
 * pointer and keyboard. Waits poll the form or the page until a condition holds or a timeout fails
 * the test.
 */
using System.Diagnostics;
using CalteFen;
using PdfSharp.Pdf;
using Xunit;

namespace CalteFen.Tests;

/// <summary>
/// Tests in this collection run one after another and not alongside other collections, so only one
/// test at a time drives the shared window, pointer and keyboard.
/// </summary>
[CollectionDefinition("Programm", DisableParallelization = true)]
public class ProgramCollection
{
}

/// <summary>The jobs of shared/JOBS.md, each through MainForm's own code in one running window.</summary>
[Collection("Programm")]
public class MainFormJobsTests : IClassFixture<AppSession>
{
    /// <summary>
    /// Three pages whose texts name their position, so a saved file read back shows the page order
    /// directly; each test writes its own copy through Open.
    /// </summary>
    private static readonly byte[] Drei = TextPdfs.Make("Erste Apfel", "Zweite Birne", "Dritte Kirsche");
    private readonly AppSession _app;

    /// <summary>
    /// xUnit builds a new instance for each test but passes the same AppSession, so whatever a
    /// previous test set is cleared here; TakeMessages throws away older message box texts so
    /// assertions see only this test's.
    /// </summary>
    public MainFormJobsTests(AppSession app)
    {
        _app = app;
        _app.MessageAnswer = DialogResult.No;
        _app.DialogHandler = null;
        _app.Form.MergeErrorForTest = null;
        _app.TakeMessages();
    }

    /// <summary>
    /// Read through the form's private field on the UI thread at each use rather than cached.
    /// </summary>
    private SidebarPageList PageList => _app.Get<SidebarPageList>("_pageList");

    /// <summary>
    /// Clears first so only the given zero-based indices end up selected; the lambda returns true
    /// only because Ui needs a result.
    /// </summary>
    private void Select(params int[] indices) => _app.Ui(() =>
    {
        PageList.ClearSelected();
        foreach (var index in indices)
            PageList.SetSelected(index, true);
        return true;
    });

    /// <summary>
    /// ExecuteScriptAsync gives JSON, so an expected string carries its quotes ("\"Seite 3 von
    /// 3\"") and a boolean reads "false"; the script is repeated every 100 ms for up to 20 seconds
    /// and a failure shows the last result.
    /// </summary>
    private void WaitForScript(string script, string expected)
    {
        var stopwatch = Stopwatch.StartNew();
        string result;
        while ((result = _app.Script(script).Result) != expected)
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), $"{script} ergab {result}, erwartet {expected}");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Sends the object literal through the page's own chrome.webview.postMessage, so MainForm
    /// handles it exactly as a message from the viewer script.
    /// </summary>
    private void Post(string message) => _app.Script($"chrome.webview.postMessage({message});").Wait();

    /// <summary>
    /// Waits for both the workspace and the sidebar list to reach the count and for no action to be
    /// running, since the list can be refreshed after the workspace changes.
    /// </summary>
    private void WaitForPageCount(int count) =>
        _app.WaitUntil(() => !_app.Get<bool>("_busy") && _app.Workspace.PageCount == count && PageList.Items.Count == count, $"{count} Seiten");

    [Fact]
    public void Start_ShowsMenuToolbarSidebarViewerAndStatusBar()
    {
        var menus = _app.Ui(() => _app.Form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray());
        Assert.Equal(["&Datei", "&Seite", "&Hilfe"], menus);
        var controls = _app.Ui(() => Descendants(_app.Form).Select(control => control.GetType().Name).ToArray());
        Assert.Contains("SidebarPageList", controls);
        Assert.Contains("WebView2", controls);
        Assert.Contains("StatusStrip", controls);
        // Only the strip whose exact type is ToolStrip counts, which leaves out the menu and
        // status strips that derive from it; the toolbar is expected to hold 10 items.
        Assert.Equal(10, _app.Ui(() => Descendants(_app.Form).OfType<ToolStrip>().Single(strip => strip.GetType() == typeof(ToolStrip)).Items.Count));
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants, which are collected recursively.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    [Fact]
    public void Open_ListsPagesUnderPdfGroupAndShowsThemInViewer()
    {
        _app.Open("anzeigen.pdf", Drei);

        // Each row shows "group-page", here group 1 with pages 1 to 3.
        Assert.Equal(["1-1", "1-2", "1-3"], _app.Ui(() => PageList.Items.Cast<PageState>().Select(page => page.DisplayNumber).ToArray()));
        Assert.Equal("anzeigen.pdf – calteFen", _app.Ui(() => _app.Form.Text));
        var screenshot = Path.Combine(_app.Files.Root, "viewer.png");
        _app.Ui(() => _app.Form.CaptureViewerForTestAsync(screenshot)).Wait();
        // A screenshot larger than 5000 bytes is taken as the viewer having painted something.
        Assert.True(new FileInfo(screenshot).Length > 5000);
    }

    [Fact]
    public void Open_MissingOrDamagedFile_EndsInProgramsMessage()
    {
        // A path that does not exist ends in the program's own message box, which AppSession
        // answers and records.
        _app.Call("OpenFileAsync", Path.Combine(_app.Files.Root, "fehlt.pdf")).Wait();
        Assert.Contains(_app.TakeMessages(), message => message.Contains("Die PDF konnte nicht geöffnet werden.") && message.Contains("nicht gefunden"));

        // Bytes that are not a PDF pass the open step and fail in the viewer, which reports
        // through the status label rather than a message box.
        _app.Call("OpenFileAsync", _app.Files.Write("kaputt.pdf", "kein PDF"u8.ToArray())).Wait();
        _app.WaitUntil(() => _app.Status.StartsWith("PDF-Anzeige: Die PDF-Datei konnte nicht angezeigt werden"), "Fehler des Viewers");
    }

    [Fact]
    public void Navigate_SidebarSelectionShowsPageAndViewerScrollingMovesSelection()
    {
        _app.Open("blaettern.pdf", Drei);

        // Index 2 is the third page, so the viewer's label must read "Seite 3 von 3".
        Select(2);
        WaitForScript("document.getElementById('page-label').textContent", "\"Seite 3 von 3\"");
        // The wheel over the sidebar scrolls the viewer back up, which reports its page.
        _app.Call("ForwardPageListWheelAsync", 5000, false).Wait();
        _app.WaitUntil(() => PageList.SelectedIndex == 0, "Seitenleiste folgt dem Viewer");
    }

    [Fact]
    public void Rotate_UpdatesTitleAndSavedPage()
    {
        _app.Open("drehen.pdf", Drei);
        Select(1);

        // Rotates only the selected second page; the title gains the leading "*" of unsaved
        // changes and the saved rotations are [0, 90, 0].
        _app.Call("RotateSelectedAsync", 90).Wait();

        Assert.StartsWith("*drehen.pdf", _app.Ui(() => _app.Form.Text));
        Assert.Equal([0, 90, 0], TestPdfs.Rotations(File.ReadAllBytes(_app.SaveAs("gedreht.pdf"))));
    }

    [Fact]
    public void Delete_RemovesPageAndRefusesTheLast()
    {
        _app.Open("loeschen.pdf", Drei);
        // Deleting index 2 leaves the first two pages, which the saved copy must contain in order.
        Select(2);
        _app.Call("DeleteSelectedAsync").Wait();
        WaitForPageCount(2);
        Assert.Equal(["Erste Apfel", "Zweite Birne"], TextPdfs.Read(_app.SaveAs("geloescht.pdf")));

        // The group's first page goes: the next one carries the group header.
        _app.Idle();
        Select(0);
        _app.Call("DeleteSelectedAsync").Wait();
        WaitForPageCount(1);
        // After the first row's page is gone, every remaining row must have the height measured
        // for its new index.
        AssertSidebarRowsMeasuredAtTheirIndex();
        _app.Call("DeleteSelectedAsync").Wait();
        // Deleting the only page left is refused with a message and the page count stays at one.
        Assert.Contains(_app.TakeMessages(), message => message.EndsWith("Die letzte Seite kann nicht gelöscht werden."));
        Assert.Equal(1, _app.Workspace.PageCount);
    }

    [Fact]
    public void Reorder_MoveDownAndOverviewDropGiveSavedOrder()
    {
        _app.Open("ordnen.pdf", Drei);
        Select(0);
        // Moving page 1 down one step gives the order 2, 1, 3 (source indices 1, 0, 2).
        _app.Call("MoveSelectedAsync", 1).Wait();
        AssertSidebarRowsMeasuredAtTheirIndex();
        // Dragging page 3 before page 1 in the overview.
        Post("{type: 'viewer-page-drop', pages: [3], insertion: 0, targetPage: 1}");
        // Page numbers in the message are one-based: dropping page 3 at insertion 0 gives 3, 2, 1,
        // so the first page's source index becomes 2.
        _app.WaitUntil(() => !_app.Get<bool>("_busy") && _app.Workspace.Pages[0].SourceIndex == 2, "Übersicht verschoben");

        AssertSidebarRowsMeasuredAtTheirIndex();
        // Dragging the first page in the sidebar to the free space below the rows puts it last.
        _app.Idle();
        // Start point lies 24 pixels above the bottom of the first row; target lies 60 pixels
        // above the bottom of the list's client area, below the last row; both in screen
        // coordinates for xdotool.
        var (from, below) = _app.Ui(() => (PageList.PointToScreen(new Point(60, PageList.GetItemRectangle(0).Bottom - 24)),
            PageList.PointToScreen(new Point(60, PageList.ClientSize.Height - 60))));
        // A click selects the row first; the pause lets the selection settle before the drag
        // starts.
        XdoTool($"mousemove {from.X} {from.Y} click 1");
        Thread.Sleep(500);
        XdoTool("mousedown 1");
        // Moves in 8-pixel steps from 3 pixels below the start down to the target, with the button
        // held, before releasing.
        for (var y = from.Y + 3; y < below.Y; y += 8)
            XdoTool($"mousemove {from.X} {y}");
        XdoTool("mouseup 1");
        // The first row held source page 3 (index 2), so after the drop it must be last, giving 2,
        // 1, 3 when saved.
        _app.WaitUntil(() => !_app.Get<bool>("_busy") && _app.Workspace.Pages[2].SourceIndex == 2, "in der Seitenleiste ans Ende gezogen");
        // No message box may have appeared during the drag.
        Assert.Empty(_app.TakeMessages());

        Assert.Equal(["Zweite Birne", "Erste Apfel", "Dritte Kirsche"], TextPdfs.Read(_app.SaveAs("geordnet.pdf")));
    }

    /// <summary>Each sidebar row is as high as the window's MeasureItem handler gives for its index now.</summary>
    private void AssertSidebarRowsMeasuredAtTheirIndex() => _app.Ui(() =>
    {
        // Calls MainForm's private MeasureItem handler for every current index with fresh
        // arguments whose height starts at 0, then compares each measured height with the list's
        // actual row rectangle, so a height left attached to a moved or removed item shows up as a
        // mismatch.
        using var graphics = PageList.CreateGraphics();
        var measure = typeof(MainForm).GetMethod("PageListOnMeasureItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var rows = Enumerable.Range(0, PageList.Items.Count).ToArray();
        var measured = rows.Select(index => new MeasureItemEventArgs(graphics, index, 0)).ToArray();
        foreach (var row in measured)
            measure.Invoke(_app.Form, [PageList, row]);
        Assert.Equal(measured.Select(row => row.ItemHeight), rows.Select(index => PageList.GetItemRectangle(index).Height));
        return true;
    });

    [Fact]
    public void PdfGroups_PageMenuCreatesGroupAndMarkedPdfsMergeBack()
    {
        _app.Open("gruppen.pdf", Drei);
        // A right-click on page 2 with pages 2 and 3 selected, posted as the viewer would; the
        // page menu must then open.
        Post("{type: 'viewer-page-context', page: 2, pages: [2, 3], x: 50, y: 50}");
        _app.WaitUntil(() => _app.Get<ContextMenuStrip>("_pageMenu").Visible, "Seitenmenü");
        _app.Ui(() =>
        {
            _app.Get<ContextMenuStrip>("_pageMenu").Items.Cast<ToolStripItem>()
                .Single(item => item.Visible && item.Text == "Seiten als neues PDF anlegen").PerformClick();
            return true;
        });
        // The two chosen pages move into a second PDF group, giving source document numbers [1, 2,
        // 2].
        _app.WaitUntil(() => !_app.Get<bool>("_busy") && _app.Workspace.Pages.Select(page => page.SourceDocumentNumber).SequenceEqual([1, 2, 2]), "neue PDF-Gruppe");

        Post("{type: 'viewer-pdf-selection', documents: [1, 2]}");
        _app.WaitUntil(() => _app.Get<HashSet<int>>("_selectedPdfDocumentNumbers").Count == 2, "zwei PDFs markiert");
        // With both groups marked, creating a PDF from them puts all three pages back into
        // document 1.
        _app.Call("CreatePdfFromSelectedAsync").Wait();
        Assert.Equal([1, 1, 1], _app.Workspace.Pages.Select(page => page.SourceDocumentNumber));
    }

    [Fact]
    public void TextEntry_DoubleClickAndTypingEndsInSavedPdf()
    {
        _app.Open("schreiben.pdf", Drei);
        // A point inside the viewer, converted to screen coordinates for xdotool.
        var point = _app.Ui(() => _app.Get<Microsoft.Web.WebView2.WinForms.WebView2>("_webView").PointToScreen(new Point(300, 400)));

        // Double-click with 120 ms between clicks starts a text entry; the one-second pause lets
        // it open before typing.
        XdoTool($"mousemove {point.X} {point.Y} click --repeat 2 --delay 120 1");
        Thread.Sleep(1000);
        XdoTool("type --delay 60 Hallo");
        _app.WaitUntil(() => _app.Get<bool>("_viewerHasEdits"), "Eingabe im Viewer");
        // Clicking 200 pixels lower ends the entry; the title must then show unsaved changes and
        // the saved first page must contain the typed text.
        XdoTool($"mousemove {point.X} {point.Y + 200} click 1");

        Assert.StartsWith("*", _app.Ui(() => _app.Form.Text));
        Assert.Contains("Hallo", TextPdfs.Read(_app.SaveAs("geschrieben.pdf"))[0]);
    }

    /// <summary>
    /// Runs xdotool and returns only after it exits, so each pointer or key step is done before the
    /// next one.
    /// </summary>
    private static void XdoTool(string arguments) => Tools.Run("xdotool", arguments);

    [Fact]
    public void Save_InPlaceAndAsRefusingReadOnlyOriginal()
    {
        var original = _app.Open("speichern.pdf", Drei);
        _app.Call("RotateSelectedAsync", 180).Wait();
        _app.Idle();
        // Rotation of the first page by 180 is saved into the opened file itself, after which the
        // workspace is no longer dirty.
        _app.Call("SaveAsync", null, true, true).Wait();
        Assert.Equal([180, 0, 0], TestPdfs.Rotations(File.ReadAllBytes(original)));
        Assert.False(_app.Workspace.IsDirty);

        _app.Idle();
        _app.Call("RotateSelectedAsync", 90).Wait();
        _app.Idle();
        // With the original read-only the same save is refused, reported with "schreibgeschützt",
        // and the changes stay unsaved.
        File.SetAttributes(original, FileAttributes.ReadOnly);
        _app.Call("SaveAsync", null, true, true).Wait();
        Assert.Contains(_app.TakeMessages(), message => message.Contains("schreibgeschützt"));
        Assert.True(_app.Workspace.IsDirty);

        var copy = _app.SaveAs("kopie.pdf");
        Assert.Equal(copy, _app.Workspace.FilePath);
        // Save As writes 180 + 90 = 270 for the first page and makes the copy the workspace's
        // file.
        Assert.Equal([270, 0, 0], TestPdfs.Rotations(File.ReadAllBytes(copy)));
    }

    [Fact]
    public void Save_ViewerDownloadErrorReachesTheProgramAtOnce()
    {
        _app.Open("fehler.pdf", Drei);
        try
        {
            _app.Ui(() => _app.Form.VerifyImmediateDownloadErrorForTestAsync()).Wait();
        }
        finally
        {
            // The seam replaced the page's download function; a fresh page has it again.
            _app.Script("location.reload();").Wait();
            // Waits until the reloaded page defines window.caltefenOpen again before the next test
            // uses the viewer.
            WaitForScript("typeof window.caltefenOpen", "\"function\"");
        }
    }

    [Fact]
    public void Export_SelectedPagesToNewFileButNeverOverTheOriginal()
    {
        var original = _app.Open("export.pdf", Drei);
        var before = File.ReadAllBytes(original);
        var target = Path.Combine(_app.Files.Root, "auszug.pdf");
        _app.Form.ExportDialogForTest = dialog => { dialog.FileName = target; return DialogResult.OK; };
        // Indices are zero-based and keep their given order: [2, 0] exports the third page and
        // then the first.
        _app.Call("ExportPagesAsync", new[] { 2, 0 }, null, null).Wait();
        Assert.Equal(["Dritte Kirsche", "Erste Apfel"], TextPdfs.Read(target));

        // Choosing the opened file as export target is refused with a message, and its bytes must
        // be unchanged.
        _app.Form.ExportDialogForTest = dialog => { dialog.FileName = original; return DialogResult.OK; };
        _app.Call("ExportPagesAsync", new[] { 1 }, null, null).Wait();
        Assert.Contains(_app.TakeMessages(), message => message.Contains("wird nicht überschrieben"));
        Assert.Equal(before, File.ReadAllBytes(original));
    }

    [Fact]
    public void Merge_DroppedPdfsAppendAsGroupsAndEncryptedInputIsRefused()
    {
        _app.Open("basis.pdf", Drei);
        var zwei = _app.Files.Write("zwei.pdf", TextPdfs.Make("Vier", "Fuenf"));
        // Saved with an owner password, which the merge is expected to reject as encrypted.
        var locked = _app.Files.Write("gesperrt.pdf", TestPdfs.Make([300], document => document.SecuritySettings.OwnerPassword = "geheim"));
        Exception? error = null;
        // The seam receives the merge failure so the test can read its message.
        _app.Form.MergeErrorForTest = exception => error = exception;

        // One encrypted file in a drop stops the whole drop: the other file is not appended and
        // the count stays 3.
        _app.Call("MainFormOnDragDropAsync", Drop(zwei, locked)).Wait();
        Assert.Contains("verschlüsselt", error?.Message);
        Assert.Equal(3, _app.Workspace.PageCount);

        // Each dropped file becomes its own group even when the same file comes twice: 3 + 2 + 2 =
        // 7 pages numbered [1, 1, 1, 2, 2, 3, 3].
        _app.Call("MainFormOnDragDropAsync", Drop(zwei, zwei)).Wait();
        WaitForPageCount(7);
        Assert.Equal([1, 1, 1, 2, 2, 3, 3], _app.Workspace.Pages.Select(page => page.SourceDocumentNumber));
    }

    /// <summary>
    /// File-drop data with no key state at 0, 0, allowing and choosing Copy.
    /// </summary>
    private static DragEventArgs Drop(params string[] files) =>
        new(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);

    [Fact]
    public void Find_CtrlFOpensFindBarThatGoesToTheMatch()
    {
        _app.Open("suchen.pdf", Drei);

        PressKeys(Keys.Control | Keys.F);
        WaitForScript("document.getElementById('findbar').hidden", "false");
        // Fills the find field and sends Enter as a bubbling keydown; "Birne" is on the second
        // page.
        _app.Script("const input = document.getElementById('find-input'); input.value = 'Birne';" +
            "input.dispatchEvent(new KeyboardEvent('keydown', {key: 'Enter', bubbles: true}));").Wait();
        WaitForScript("document.getElementById('page-label').textContent", "\"Seite 2 von 3\"");
    }

    /// <summary>The window's own shortcut handling, as Windows Forms calls it for a key press.</summary>
    private void PressKeys(Keys keys) => _app.Ui(() => typeof(MainForm)
        .GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
        .Invoke(_app.Form, [System.Windows.Forms.Message.Create(IntPtr.Zero, 0x0100, IntPtr.Zero, IntPtr.Zero), keys]));

    [Fact]
    public void Overview_ToggleAndSelectionReachTheSidebar()
    {
        _app.Open("uebersicht.pdf", Drei);
        _app.Script("document.getElementById('btn-overview').click();").Wait();
        _app.WaitUntil(() => _app.Get<bool>("_tileView"), "Übersicht");

        // One-based pages 1 and 3 from the overview become sidebar indices 0 and 2.
        Post("{type: 'viewer-page-selection', pages: [1, 3]}");
        _app.WaitUntil(() => _app.Form.SelectedPagesForTest.SequenceEqual([0, 2]), "Auswahl aus der Übersicht");
        _app.Script("document.getElementById('btn-overview').click();").Wait();
        _app.WaitUntil(() => !_app.Get<bool>("_tileView"), "fortlaufende Ansicht");
    }

    [Fact]
    public void PrintPreview_PreparesEveryPageForTheBrowserPrintUi()
    {
        _app.Open("vorschau.pdf", Drei);
        var previews = Path.Combine(AppPaths.WebViewUserData, "print-preview");
        // Counts existing preview files so that exactly one new file is expected afterwards.
        var before = Directory.Exists(previews) ? Directory.GetFiles(previews).Length : 0;

        _app.Call("ShowPrintPreviewAsync").Wait();

        Assert.Equal("Druckvorschau für 3 Seiten geöffnet.", _app.Status);
        _app.WaitUntil(() => _app.Status == "Druckvorschau geschlossen.", "Druckvorschau geschlossen");
        // The newest preview file must hold one page per document page, three here.
        var preview = Directory.GetFiles(previews).OrderBy(File.GetLastWriteTimeUtc).Last();
        Assert.Equal(before + 1, Directory.GetFiles(previews).Length);
        Assert.Equal(3, TestPdfs.Widths(File.ReadAllBytes(preview)).Length);
    }

    [Fact]
    public void ClassicPrint_SendsChosenPagesAndCopiesToPrinterOrIsCancelled()
    {
        _app.Open("drucken.pdf", Drei);
        // Cancelling the print dialog must leave the status "Drucken abgebrochen.".
        _app.DialogHandler = dialog => dialog.DialogResult = DialogResult.Cancel;
        _app.Call("PrintWithClassicDialogAsync").Wait();
        Assert.Equal("Drucken abgebrochen.", _app.Status);

        // Output folder where the PDF printer writes its jobs; counted before printing to notice a
        // new file.
        var output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var before = Directory.Exists(output) ? Directory.GetFiles(output).Length : 0;
        // Picks the printer named PDF, the range 2 to 3 and two copies, then accepts; expected
        // output is pages 2, 3, 2, 3, four in all.
        _app.DialogHandler = dialog =>
        {
            var controls = Descendants(dialog).ToArray();
            controls.OfType<ComboBox>().First().SelectedItem = "PDF";
            controls.OfType<RadioButton>().Single(radio => radio.Text.Replace("&", "") == "Pages").Checked = true;
            var range = controls.OfType<TextBox>().ToArray();
            range[0].Text = "2";
            range[1].Text = "3";
            controls.OfType<NumericUpDown>().First().Value = 2;
            ((Button)dialog.AcceptButton!).PerformClick();
        };
        _app.Call("PrintWithClassicDialogAsync").Wait();

        Assert.Equal("Druckauftrag an „PDF“ gesendet.", _app.Status);
        _app.WaitUntil(() => Directory.Exists(output) && Directory.GetFiles(output).Length > before, "Druckerausgabe", 60);
        var printed = Directory.GetFiles(output).OrderBy(File.GetLastWriteTimeUtc).Last();
        // The viewer prints its pages as images; cups-pdf writes the file while the job runs.
        _app.WaitUntil(() => TextPdfs.ReadPrinted(printed).Length == 4, "Druckausgabe fertig", 60);
        Assert.Equal(["Zweite Birne", "Dritte Kirsche", "Zweite Birne", "Dritte Kirsche"], TextPdfs.ReadPrinted(printed));
    }

    [Fact]
    public void Updates_ManualCheckReportsNotInstalled()
    {
        // A manual check outside an installed copy reports that automatic updates are not
        // available.
        _app.Call("CheckForUpdatesAsync", true).Wait();
        Assert.Contains(_app.TakeMessages(), message => message.StartsWith("Ohne Installation: Automatische Updates"));
    }

    [Fact]
    public void About_HelpMenuShowsItsBox()
    {
        _app.Ui(() =>
        {
            // Index 2 is the help menu, third after Datei and Seite as the start test asserts.
            var help = (ToolStripMenuItem)_app.Form.MainMenuStrip!.Items[2];
            help.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "&Über calteFen").PerformClick();
            return true;
        });
        // The box's caption and text are recorded as "caption: text", so this checks both the
        // title and the version.
        Assert.Contains(_app.TakeMessages(), message => message.StartsWith("Über calteFen: calteFen 1.0.0"));
    }

    [Fact]
    public void CloseToBackground_AsksToSaveUnloadsAndExternalOpenRestores()
    {
        _app.Open("hintergrund.pdf", Drei);
        _app.Call("RotateSelectedAsync", 90).Wait();
        var previews = _app.Get<string>("_previewDirectory");

        // With unsaved rotation, closing asks to save; the fixture answers No, and the window goes
        // to the background with its workspace unloaded.
        _app.Ui(() => { _app.Form.Close(); return true; });
        _app.WaitUntil(() => !_app.Form.Visible && _app.Workspace is null, "im Hintergrund");
        // Judged by the screen: no window of calteFen is mapped.
        Thread.Sleep(500);
        Assert.Equal("", VisibleWindows());
        Assert.Contains(_app.TakeMessages(), message => message.Contains("Vor dem Schließen speichern?"));
        // No preview PDF may remain in the preview folder once the document is unloaded.
        Assert.Empty(Directory.GetFiles(previews, "*.pdf"));

        var next = _app.Files.Write("weiter.pdf", Drei);
        // An open request from outside must show the window again and load the new file.
        _app.Form.HandleExternalOpenRequest(next);
        _app.WaitUntil(() => _app.Form.Visible && _app.Workspace?.FilePath == next && _app.Get<bool>("_viewerDocumentReady"), "wieder geöffnet");
        Assert.NotEqual("", VisibleWindows());
    }

    /// <summary>
    /// xdotool prints the ids of visible windows whose name matches, so an empty result means no
    /// such window is mapped.
    /// </summary>
    private static string VisibleWindows() => Tools.Run("xdotool", "search --onlyvisible --name calteFen").Trim();
}
