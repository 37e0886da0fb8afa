/*
 * Tracks a page's source and rotation change; DisplayNumber gives "2" when its source has at most
 * one page, otherwise "2-3".
 */
namespace CalteFen;

internal sealed record PageState(
    int SourceIndex,
    int RotationDelta,
    string SourceFileName = "",
    int SourceDocumentNumber = 1,
    int SourcePageNumber = 0,
    int SourcePageCount = 0)
{
    public string DisplayNumber => SourcePageCount <= 1
        ? $"{SourceDocumentNumber}"
        : $"{SourceDocumentNumber}-{SourcePageNumber}";
}
