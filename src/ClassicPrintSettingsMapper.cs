using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;

namespace CalteFen;

/// <summary>What the classic print dialog chose: printer, copies, collation and the page range.</summary>
internal sealed record ClassicPrintOptions(string PrinterName, int Copies, bool Collate, string PageRanges);

/// <summary>
/// Maps the Windows Forms print dialog's choice onto the viewer's print settings.
/// </summary>
internal static class ClassicPrintSettingsMapper
{
    public static ClassicPrintOptions Create(PrinterSettings printerSettings, int pageCount)
    {
        // An empty range prints every page; a chosen range is kept inside the document, so pages
        // 2 to 9 of a 3-page PDF become "2-3".
        var pageRanges = "";
        if (printerSettings.PrintRange == PrintRange.SomePages)
        {
            var from = Math.Clamp(printerSettings.FromPage, 1, pageCount);
            var to = Math.Clamp(printerSettings.ToPage, from, pageCount);
            pageRanges = $"{from}-{to}";
        }
        return new ClassicPrintOptions(
            printerSettings.PrinterName,
            Math.Max(1, (int)printerSettings.Copies),
            printerSettings.Collate,
            pageRanges);
    }

    public static void Apply(CoreWebView2PrintSettings settings, ClassicPrintOptions options)
    {
        settings.PrinterName = options.PrinterName;
        settings.Copies = options.Copies;
        settings.Collation = options.Collate
            ? CoreWebView2PrintCollation.Collated
            : CoreWebView2PrintCollation.Uncollated;
        settings.PageRanges = options.PageRanges;
    }
}
