/*
 * Builds and reads the small PDFs and workspaces the tests use. Make creates pages 500 points high
 * whose widths are the given numbers, lets an optional callback change the document, and returns
 * the saved bytes. Widths and Rotations read these bytes back through PdfSharp's import mode.
 * Workspace and Layout build and print a PdfWorkspace over such pages. TempDir gives each test its
 * own folder and deletes it on dispose.
 */
using CalteFen;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CalteFen.Tests;

/// <summary>Small PDFs whose pages are told apart by their MediaBox width.</summary>
internal static class TestPdfs
{
    public static byte[] Make(params int[] widths) => Make(widths, null);

    public static byte[] Make(int[] widths, Action<PdfDocument>? extend)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(500);
        }
        // The callback runs after the pages exist and before saving, so it can add fields,
        // security settings or catalog entries.
        extend?.Invoke(document);
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>Puts a widget field of the given type and name on every page.</summary>
    public static void AddFields(PdfDocument document, string name, string type)
    {
        // Any /AcroForm already in the catalog is replaced by this new one.
        var fields = new PdfArray(document);
        var form = new PdfDictionary(document);
        form.Elements["/Fields"] = fields;
        document.Internals.Catalog.Elements["/AcroForm"] = form;
        // Each page gets its own field dictionary with the same name and type. The field is
        // referenced both from the page's /Annots and from /Fields, so it also serves as its own
        // widget.
        foreach (var page in document.Pages)
        {
            var field = new PdfDictionary(document);
            field.Elements["/Subtype"] = new PdfName("/Widget");
            field.Elements["/FT"] = new PdfName(type);
            field.Elements["/T"] = new PdfString(name);
            field.Elements["/Rect"] = new PdfRectangle(new XRect(10, 10, 80, 20));
            // Registering the field as an indirect object gives it the reference that both arrays
            // point to.
            document.Internals.AddObject(field);
            page.Elements["/Annots"] = new PdfArray(document, field.Reference!);
            fields.Elements.Add(field.Reference!);
        }
    }

    public static PdfDocument Read(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

    /// <summary>
    /// The MediaBox width is cast to int, which matches the whole-point widths Make sets.
    /// </summary>
    public static int[] Widths(byte[] pdf) => Pages(pdf, page => (int)page.MediaBox.Width);

    public static int[] Rotations(byte[] pdf) => Pages(pdf, page => page.Rotate);

    private static int[] Pages(byte[] pdf, Func<PdfPage, int> select)
    {
        using var document = Read(pdf);
        return document.Pages.Cast<PdfPage>().Select(select).ToArray();
    }

    /// <summary>A workspace over pages 200, 201, … in the given document numbers.</summary>
    public static PdfWorkspace Workspace(params int[] documentNumbers)
    {
        // Page i gets source index i, file name a.pdf and documentNumbers[i] as its document. Its
        // width is 200 + i.
        var origins = documentNumbers
            .Select((number, index) => new PageState(index, 0, "a.pdf", number))
            .ToArray();
        var pdf = Make(origins.Select(page => 200 + page.SourceIndex).ToArray());
        return PdfWorkspace.FromPreparedPdf("/nonexistent/a.pdf", pdf, origins.Length, origins);
    }

    /// <summary>"source@document.page/count" per page, e.g. "2@1.1/2 0@2.1/1".</summary>
    public static string Layout(PdfWorkspace workspace) => string.Join(" ", workspace.Pages.Select(page =>
        $"{page.SourceIndex}@{page.SourceDocumentNumber}.{page.SourcePageNumber}/{page.SourcePageCount}"));
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh GUID-named folder under the temp path, so tests do not share
    /// files.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "calteFen.Tests", Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // Attributes are reset first because a file left read-only, as the commit tests leave one,
        // can make Directory.Delete fail.
        foreach (var file in Directory.GetFiles(Root)) File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Root, recursive: true);
    }
}
