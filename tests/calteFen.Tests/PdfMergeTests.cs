/*
 * Checks PdfMerge.Append, which joins a base PDF held in memory with PDF files on disk into one
 * workspace. Each test builds small PDFs with TestPdfs and reads the result back. Pages are told
 * apart by their MediaBox width, so a list of widths shows both the order of the pages and where
 * each came from. The tests cover the origin recorded for each page, the renaming of form fields
 * whose names clash, and the InvalidDataException thrown for encrypted, certified, XFA or signed
 * input.
 */
using CalteFen;
using PdfSharp.Pdf;
using Xunit;
using static CalteFen.Tests.TestPdfs;

namespace CalteFen.Tests;

public class PdfMergeTests
{
    [Fact]
    public void Append_RecordsPageOriginsPerAddedFile()
    {
        using var dir = new TempDir();
        // The base has pages 200 and 201, x.pdf has one page 300, and y.pdf has pages 400 and 401,
        // so every width names the file its page came from.
        var added = new[] { dir.Write("x.pdf", Make(300)), dir.Write("y.pdf", Make(400, 401)) };

        // Nothing is written to this base path. Its file name a.pdf still labels the base pages,
        // which count as document 1.
        var workspace = PdfMerge.Append(Make(200, 201), added, Path.Combine(dir.Root, "a.pdf"));

        // The format is name, then document.page/count. The added files become documents 2 and 3
        // in the order given, so y.pdf's pages read 3.1/2 and 3.2/2.
        Assert.Equal(
            "a.pdf 1.1/2, a.pdf 1.2/2, x.pdf 2.1/1, y.pdf 3.1/2, y.pdf 3.2/2",
            string.Join(", ", workspace.Pages.Select(page =>
                $"{page.SourceFileName} {page.SourceDocumentNumber}.{page.SourcePageNumber}/{page.SourcePageCount}")));
        Assert.Equal([200, 201, 300, 400, 401], Widths(workspace.BuildPdf()));
    }

    [Fact]
    public void Append_RenamesClashingFieldNames()
    {
        using var dir = new TempDir();
        // Every file, the base included, carries one text field called Name on its single page, so
        // all three names clash.
        byte[] WithField(int width) => Make([width], document => AddFields(document, "Name", "/Tx"));
        var added = new[] { dir.Write("x.pdf", WithField(300)), dir.Write("y.pdf", WithField(400)) };

        var workspace = PdfMerge.Append(WithField(200), added, Path.Combine(dir.Root, "a.pdf"));

        using var merged = Read(workspace.BuildPdf());
        var fields = merged.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!;
        var names = Enumerable.Range(0, fields.Elements.Count)
            .Select(index => fields.Elements.GetDictionary(index)!.Elements.GetString("/T"));
        // The base keeps Name, and the fields from the first and second added files get the
        // prefixes calteFen1_ and calteFen2_.
        Assert.Equal(["Name", "calteFen1_Name", "calteFen2_Name"], names);
        // Each page's widget is the field that was renamed for it.
        var widgets = merged.Pages.Cast<PdfPage>()
            .Select(page => page.Elements.GetArray("/Annots")!.Elements.GetDictionary(0)!.Elements.GetString("/T"));
        Assert.Equal(names, widgets);
    }

    // A user password makes PDFsharp refuse to open the file; an owner password alone (a file
    // restricted by permissions) opens, and only the code's own encryption check can refuse it.
    [Theory]
    [InlineData("user")]
    [InlineData("owner")]
    public void Append_RefusesEncryptedInput(string password)
    {
        using var dir = new TempDir();
        var encrypted = dir.Write("x.pdf", Make([300], document =>
        {
            document.SecuritySettings.OwnerPassword = "owner";
            if (password == "user") document.SecuritySettings.UserPassword = "user";
        }));

        var error = Assert.Throws<InvalidDataException>(() =>
            PdfMerge.Append(Make(200), [encrypted], Path.Combine(dir.Root, "a.pdf")));
        // The message must begin with the name of the offending file.
        Assert.StartsWith("x.pdf", error.Message);
    }

    [Theory]
    [InlineData("/Perms", "Zertifizierung")]
    [InlineData("/XFA", "XFA-Formular")]
    [InlineData("/Sig", "Signaturfelder")]
    public void Append_RefusesSignedCertifiedOrXfaInput(string marker, string reason)
    {
        using var dir = new TempDir();
        var file = dir.Write("x.pdf", Make([300], document =>
        {
            // In the /Sig case the field type itself is the marker; the other two cases use a
            // plain text field and add their marker afterwards.
            AddFields(document, "Name", marker == "/Sig" ? "/Sig" : "/Tx");
            // /Perms goes into the document catalog and /XFA into the AcroForm dictionary. An
            // empty dictionary is enough for Append to refuse the file.
            var target = marker == "/Perms"
                ? document.Internals.Catalog
                : document.Internals.Catalog.Elements.GetDictionary("/AcroForm")!;
            if (marker != "/Sig") target.Elements[marker] = new PdfDictionary(document);
        }));

        var error = Assert.Throws<InvalidDataException>(() =>
            PdfMerge.Append(Make(200), [file], Path.Combine(dir.Root, "a.pdf")));
        // Only the German reason word is checked, not the whole message.
        Assert.Contains(reason, error.Message);
    }
}
