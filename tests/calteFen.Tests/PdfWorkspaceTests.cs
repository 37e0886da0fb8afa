/*
 * Checks the edits a PdfWorkspace offers: rotating, deleting, moving pages between documents, and
 * splitting or merging documents. It also checks how BuildPdf, BuildSelectedPdf and
 * CommitPreparedPdf turn the edited state into bytes and files. Most tests use TestPdfs.Workspace,
 * in which page i has width 200 + i and the document number given for it. The results are read
 * back through Widths, Rotations or Layout. Indices passed to the workspace are positions in its
 * current order, so each edit acts on the order left by the one before it.
 */
using CalteFen;
using Xunit;
using static CalteFen.Tests.TestPdfs;

namespace CalteFen.Tests;

public class PdfWorkspaceTests
{
    /// <summary>
    /// Writes the PDF as a.pdf in the test's folder, so the workspace has a real file behind it.
    /// </summary>
    private static PdfWorkspace Open(TempDir dir, byte[] pdf) => PdfWorkspace.Open(dir.Write("a.pdf", pdf));

    [Fact]
    public void Rotate_AddsToPageOwnRotateAndNormalizes()
    {
        using var dir = new TempDir();
        // Page 0 starts at 270, and adding 180 gives 450, which is normalized to 90. Page 1 goes
        // from 0 by -90 to 270, and page 2 stays at 0.
        var workspace = Open(dir, Make([200, 201, 202], document => document.Pages[0].Rotate = 270));

        workspace.Rotate(0, 180);
        workspace.Rotate(1, -90);

        Assert.Equal([90, 270, 0], Rotations(workspace.BuildPdf()));
    }

    [Fact]
    public void Rotate_RefusesStepsOtherThan90Degrees()
    {
        var workspace = Workspace(1);

        // 45 is not a multiple of 90.
        Assert.Throws<ArgumentOutOfRangeException>(() => workspace.Rotate(0, 45));
    }

    [Fact]
    public void Delete_RemovesPageFromBuiltPdf()
    {
        var workspace = Workspace(1, 1, 1);

        // Index 1 is the page of width 201.
        workspace.Delete(1);

        Assert.Equal([200, 202], Widths(workspace.BuildPdf()));
    }

    [Fact]
    public void Delete_RefusesLastPage()
    {
        var workspace = Workspace(1, 1);
        // After this delete one page is left, and deleting it too is refused with a German
        // message.
        workspace.Delete(0);

        var error = Assert.Throws<InvalidOperationException>(() => workspace.Delete(0));
        Assert.Equal("Die letzte Seite kann nicht gelöscht werden.", error.Message);
    }

    [Fact]
    public void Move_BuiltPdfFollowsEditedOrderAndRotationStaysWithMovedPage()
    {
        var workspace = Workspace(1, 1, 1, 1);

        // After the delete the order is 200, 202, 203. Moving index 2 to index 0 gives 203, 200,
        // 202, and the rotation then applies to index 0, which is page 203.
        workspace.Delete(1);
        workspace.Move(2, 0);
        workspace.Rotate(0, 90);

        var built = workspace.BuildPdf();
        Assert.Equal([203, 200, 202], Widths(built));
        Assert.Equal([90, 0, 0], Rotations(built));
    }

    [Fact]
    public void MoveIntoDocument_ClampsIntoTargetRunAndRenumbersGroups()
    {
        // The document numbers are 1, 2, 3, 3, so page 1 is alone in document 2.
        var workspace = Workspace(1, 2, 3, 3);

        // Index 0 lies before document 3, so the page lands at the start of its run; document 2
        // is left empty and document 3 becomes document 2.
        workspace.MoveIntoDocument(1, 0, 3);

        // Page 1 now heads the former document 3, which has been renumbered 2 and holds three
        // pages.
        Assert.Equal("0@1.1/1 1@2.1/3 2@2.2/3 3@2.3/3", Layout(workspace));
    }

    [Fact]
    public void MovePagesIntoDocument_CountsInsertionBeforeRemoval()
    {
        var workspace = Workspace(1, 1, 1, 1, 2, 2);

        // Slot 5 (before page 5) minus the two selected pages in front of it gives slot 3.
        var position = workspace.MovePagesIntoDocument([0, 1], 5, 2);

        // The returned slot is where the moved pages now start.
        Assert.Equal(3, position);
        // Pages 0 and 1 join document 2 in front of page 5, so document 1 keeps only pages 2 and
        // 3.
        Assert.Equal("2@1.1/2 3@1.2/2 4@2.1/4 0@2.2/4 1@2.3/4 5@2.4/4", Layout(workspace));
        Assert.Equal([202, 203, 204, 200, 201, 205], Widths(workspace.BuildPdf()));
    }

    [Fact]
    public void CreateDocumentFromPages_AppendsNewGroupAtEnd()
    {
        var workspace = Workspace(1, 1, 1);

        // The new document holds pages 0 and 2 in workspace order, not in the order given. Page 1
        // stays alone as document 1, and the returned 1 is where the new group starts.
        var position = workspace.CreateDocumentFromPages([2, 0]);

        Assert.Equal(1, position);
        Assert.Equal("1@1.1/1 0@2.1/2 2@2.2/2", Layout(workspace));
    }

    [Fact]
    public void CreateDocumentFromPages_RefusesTakingAllPages()
    {
        var workspace = Workspace(1, 2);

        // Taking every page into the new document is refused.
        Assert.Throws<InvalidOperationException>(() => workspace.CreateDocumentFromPages([0, 1]));
    }

    [Fact]
    public void MergeDocuments_PutsBlockWhereFirstSelectedPageStood()
    {
        var workspace = Workspace(1, 2, 3, 3, 4);

        // In the result, pages 1 and 4 form one two-page document at index 1, and pages 2 and 3
        // follow as document 3. The returned 1 is where the merged block begins.
        var position = workspace.MergeDocuments([4, 2]);

        Assert.Equal(1, position);
        Assert.Equal("0@1.1/1 1@2.1/2 4@2.2/2 2@3.1/2 3@3.2/2", Layout(workspace));
    }

    [Fact]
    public void BuildPdf_ReturnsSourceBytesWhenEditsCancelOut()
    {
        using var dir = new TempDir();
        var source = Make(200, 201);
        var workspace = Open(dir, source);

        // The two rotations cancel each other, so BuildPdf must return the source bytes unchanged
        // rather than a rewritten file.
        workspace.Rotate(0, 90);
        workspace.Rotate(0, -90);

        Assert.Equal(source, workspace.BuildPdf());
    }

    [Fact]
    public void BuildSelectedPdf_KeepsSelectionOrder()
    {
        // Indices are taken in the order given, so 3 then 1 yields widths 203 and 201.
        var built = PdfWorkspace.BuildSelectedPdf(Make(200, 201, 202, 203), [3, 1]);

        Assert.Equal([203, 201], Widths(built));
    }

    [Fact]
    public void BuildSelectedPdf_RefusesDuplicatePage()
    {
        Assert.Throws<ArgumentException>(() => PdfWorkspace.BuildSelectedPdf(Make(200, 201), [1, 1]));
    }

    [Fact]
    public void CommitPreparedPdf_SavesInPlaceAndResetsPageMap()
    {
        using var dir = new TempDir();
        var workspace = Open(dir, Make(200, 201));
        workspace.Delete(0);
        var edited = workspace.BuildPdf();

        // With no target, the prepared file's bytes replace a.pdf.
        workspace.CommitPreparedPdf(dir.Write("prepared.pdf", edited));

        Assert.Equal(edited, File.ReadAllBytes(Path.Combine(dir.Root, "a.pdf")));
        // After the commit the prepared file no longer exists at its path.
        Assert.False(File.Exists(Path.Combine(dir.Root, "prepared.pdf")));
        Assert.False(workspace.IsDirty);
        // The saved file is now the unedited source.
        Assert.Equal(edited, workspace.BuildPdf());
    }

    [Fact]
    public void CommitPreparedPdf_SaveAsSwitchesToNewFile()
    {
        using var dir = new TempDir();
        var source = Make(200, 201);
        var workspace = Open(dir, source);
        workspace.Delete(0);
        var target = Path.Combine(dir.Root, "b.pdf");

        // Passing a target path turns the commit into a save-as.
        workspace.CommitPreparedPdf(dir.Write("prepared.pdf", workspace.BuildPdf()), target);

        Assert.Equal(target, workspace.FilePath);
        Assert.False(workspace.IsDirty);
        // The remaining page now reports b.pdf as its source.
        Assert.Equal("b.pdf", Assert.Single(workspace.Pages).SourceFileName);
        Assert.Equal([201], Widths(File.ReadAllBytes(target)));
        // With save-as, a.pdf keeps its original bytes.
        Assert.Equal(source, File.ReadAllBytes(Path.Combine(dir.Root, "a.pdf")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CommitPreparedPdf_RefusesReadOnlyTarget(bool saveAs)
    {
        using var dir = new TempDir();
        var source = Make(200, 201);
        var workspace = Open(dir, source);
        workspace.Delete(0);
        var prepared = dir.Write("prepared.pdf", workspace.BuildPdf());
        // Save-as targets an existing b.pdf that holds the source, and the in-place case targets
        // a.pdf itself.
        var target = saveAs ? dir.Write("b.pdf", source) : workspace.FilePath;
        File.SetAttributes(target, FileAttributes.ReadOnly);
        // Tests may run as root, who can write the file anyway; the refusal must come from the
        // attribute, so the platform has to report it.
        Assert.True((File.GetAttributes(target) & FileAttributes.ReadOnly) != 0, "ReadOnly not reported");

        // The commit must fail. Afterwards the target keeps its bytes, the prepared file remains,
        // and the edits still count as unsaved.
        Assert.Throws<UnauthorizedAccessException>(() => workspace.CommitPreparedPdf(prepared, saveAs ? target : null));

        Assert.Equal(source, File.ReadAllBytes(target));
        Assert.True(File.Exists(prepared));
        Assert.True(workspace.IsDirty);
    }
}
