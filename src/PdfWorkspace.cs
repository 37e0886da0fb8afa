/*
 * Keeps an ordered page map over a PDF's bytes and turns it back into a PDF with PdfSharp. Each
 * PageState entry names the original page it shows (SourceIndex), an added rotation, and the
 * logical sub-document and page number it belongs to. The editing methods only rearrange this
 * list, and BuildPdf applies it to a copy of the source bytes. A workspace opened for display has
 * no bytes and no pages; EnsureLoadedForPageEditing reads the file before edits. CommitPreparedPdf
 * and ReplaceWorkingDocument adopt externally produced bytes and reset the map, so those bytes
 * become the unrotated, in-order source.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CalteFen;

internal sealed class PdfWorkspace
{
    /// <summary>
    /// Null for a workspace from OpenForDisplay until EnsureLoadedForPageEditing reads the file;
    /// BuildPdf returns this same array when the map is unchanged.
    /// </summary>
    private byte[]? _sourceBytes;
    /// <summary>
    /// Page count of _sourceBytes. IsIdentityPageMap needs it to spot deletions: with 3 source
    /// pages and the last one deleted, the map [0,1] still matches its positions, but 2 != 3.
    /// </summary>
    private int _sourcePageCount;
    /// <summary>
    /// List position is the output page position; SourceIndex points back into the pages of
    /// _sourceBytes.
    /// </summary>
    private readonly List<PageState> _pages;

    /// <summary>
    /// With pageOrigins, each entry keeps its name and document fields, but SourceIndex becomes its
    /// position and the rotation is cleared, because the given bytes already contain the order and
    /// rotation. pageOrigins needs at least pageCount entries.
    /// </summary>
    private PdfWorkspace(
        string filePath,
        byte[]? sourceBytes,
        int pageCount,
        IReadOnlyList<PageState>? pageOrigins = null)
    {
        FilePath = filePath;
        _sourceBytes = sourceBytes;
        _sourcePageCount = pageCount;
        _pages = Enumerable.Range(0, pageCount)
            .Select(index => pageOrigins is null
                ? new PageState(index, 0, FileName, 1, index + 1, pageCount)
                : pageOrigins[index] with { SourceIndex = index, RotationDelta = 0 })
            .ToList();
    }

    public string FilePath { get; private set; }
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>
    /// A new 32-digit hex GUID for each instance and for each ResetPageMap, so it changes whenever
    /// the map is rebuilt over new bytes.
    /// </summary>
    public string PreviewIdentity { get; private set; } = Guid.NewGuid().ToString("N");
    public bool IsDirty { get; private set; }

    public int PageCount => _pages.Count;
    public IReadOnlyList<PageState> Pages => _pages;

    public void MarkDirty() => IsDirty = true;

    /// <summary>
    /// Validates the path, reads the file while sharing it and parses the page count; an unreadable
    /// PDF raises InvalidDataException.
    /// </summary>
    public static PdfWorkspace Open(string filePath)
    {
        var normalized = ValidateFilePath(filePath);
        var bytes = ReadAllBytesShared(normalized);
        var pageCount = ReadPageCount(bytes);
        return new PdfWorkspace(normalized, bytes, pageCount);
    }

    /// <summary>
    /// Takes the path, bytes and page count as given, without checking the path or parsing the
    /// bytes.
    /// </summary>
    internal static PdfWorkspace FromPreparedPdf(
        string filePath,
        byte[] bytes,
        int pageCount,
        IReadOnlyList<PageState>? pageOrigins = null)
            => new(filePath, bytes, pageCount, pageOrigins);

    /// <summary>
    /// Reads nothing and starts with zero pages, so InitializePageCount or an editing method must
    /// run before Pages has entries.
    /// </summary>
    public static PdfWorkspace OpenForDisplay(string filePath)
        => new(ValidateFilePath(filePath), null, 0);

    /// <summary>
    /// The map is rebuilt only when it is empty, or when it is clean and the count differs.
    /// Example: a clean map of 5 with a reported count of 6 becomes 6 fresh entries, while a dirty
    /// map keeps its edits.
    /// </summary>
    public void InitializePageCount(int pageCount)
    {
        if (pageCount < 1)
            throw new InvalidDataException("Die PDF-Datei enthält keine Seiten.");

        if (_pages.Count == 0 || (!IsDirty && _pages.Count != pageCount))
            ResetPageMap(pageCount);
    }

    /// <summary>
    /// Does nothing once bytes are loaded. An existing map whose size differs from the file's
    /// current page count throws, because its SourceIndex values would point at the wrong pages.
    /// </summary>
    public void EnsureLoadedForPageEditing()
    {
        if (_sourceBytes is not null) return;

        var bytes = ReadAllBytesShared(FilePath);
        var pageCount = ReadPageCount(bytes);
        if (_pages.Count > 0 && pageCount != _pages.Count)
            throw new InvalidDataException("Die PDF-Datei wurde außerhalb von calteFen verändert. Öffnen Sie die Datei bitte erneut.");

        _sourceBytes = bytes;
        _sourcePageCount = pageCount;
        // A map set up earlier by InitializePageCount is kept, together with its names.
        if (_pages.Count == 0) ResetPageMap(pageCount);
    }

    /// <summary>
    /// Returns the source array itself when nothing changed. Otherwise it deletes dropped pages,
    /// prunes their form fields, moves the remaining pages into map order and adds each rotation to
    /// the original page objects.
    /// </summary>
    public byte[] BuildPdf()
    {
        EnsureLoadedForPageEditing();
        if (_pages.Count == 0)
            throw new InvalidOperationException("Eine PDF-Datei muss mindestens eine Seite enthalten.");
        if (IsIdentityPageMap()) return _sourceBytes!;

        using var input = new MemoryStream(_sourceBytes!, writable: false);
        using var output = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // Captured before any removal, so sourcePages[SourceIndex] still reaches the original page
        // object after positions shift.
        var sourcePages = Enumerable.Range(0, output.PageCount)
            .Select(index => output.Pages[index])
            .ToArray();

        // Preserve the exact original page objects instead of re-importing
        // them into a new document; imports can invalidate AcroForm widgets.
        var retainedSourceIndices = _pages.Select(page => page.SourceIndex).ToHashSet();
        var removedWidgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Mirrors output.Pages: the value at each position is the source index of the page
        // currently there.
        var sourceIndices = Enumerable.Range(0, sourcePages.Length).ToList();
        // Going backwards keeps the positions still to be visited valid. Example: dropping 1 and 3
        // of pages 0–4 removes 3 first, so page 1 is still at position 1.
        for (var sourceIndex = sourcePages.Length - 1; sourceIndex >= 0; sourceIndex--)
        {
            if (retainedSourceIndices.Contains(sourceIndex)) continue;

            // Widgets of dropped pages are collected so that RemoveDeletedFormWidgets can take out
            // form fields that no longer have a widget.
            var annotations = sourcePages[sourceIndex].Elements.GetArray("/Annots");
            if (annotations is not null)
            {
                for (var annotationIndex = 0; annotationIndex < annotations.Elements.Count; annotationIndex++)
                {
                    var annotation = annotations.Elements.GetDictionary(annotationIndex);
                    if (annotation?.Elements.GetName("/Subtype") == "/Widget")
                        removedWidgets.Add(annotation);
                }
            }

            output.Pages.RemoveAt(sourceIndex);
            sourceIndices.RemoveAt(sourceIndex);
        }

        RemoveDeletedFormWidgets(output, removedWidgets);

        // Once positions before targetIndex hold their final pages, the wanted page sits at or
        // after targetIndex. Example: sourceIndices [0,2,3] with the map [3,0,2] moves page 3 from
        // position 2 to 0, giving [3,0,2].
        for (var targetIndex = 0; targetIndex < _pages.Count; targetIndex++)
        {
            var page = _pages[targetIndex];
            var currentIndex = sourceIndices.IndexOf(page.SourceIndex);
            if (currentIndex != targetIndex)
            {
                output.Pages.MovePage(currentIndex, targetIndex);
                sourceIndices.RemoveAt(currentIndex);
                sourceIndices.Insert(targetIndex, page.SourceIndex);
            }

            // The rotation is set on the original page object; the delta is added to its existing
            // /Rotate and kept within 0–359.
            var exportedPage = sourcePages[page.SourceIndex];
            exportedPage.Rotate = NormalizeRotation(exportedPage.Rotate + page.RotationDelta);
        }

        using var stream = new MemoryStream();
        // closeStream: false leaves the MemoryStream usable for ToArray after Save.
        output.Save(stream, closeStream: false);
        return stream.ToArray();
    }


    /// <summary>
    /// Works on bytes that are already exported, not on the map. The order of selectedIndices
    /// becomes the output order, and the indices must be distinct and within the document.
    /// </summary>
    internal static byte[] BuildSelectedPdf(byte[] currentPdf, IReadOnlyList<int> selectedIndices)
    {
        ArgumentNullException.ThrowIfNull(currentPdf);
        ArgumentNullException.ThrowIfNull(selectedIndices);

        if (selectedIndices.Count == 0)
            throw new ArgumentException("Wählen Sie mindestens eine Seite aus.", nameof(selectedIndices));

        using var input = new MemoryStream(currentPdf, writable: false);
        using var output = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        if (output.PageCount < 1)
            throw new InvalidDataException("Die PDF-Datei enthält keine Seiten.");

        var selected = selectedIndices.ToHashSet();
        if (selected.Count != selectedIndices.Count)
            throw new ArgumentException("Eine Seite darf nur einmal enthalten sein.", nameof(selectedIndices));

        if (selected.Any(index => index < 0 || index >= output.PageCount))
            throw new ArgumentOutOfRangeException(nameof(selectedIndices), "Die ausgewählte Seite liegt außerhalb des Dokuments.");

        var removedWidgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Backward removal, as in BuildPdf, so unvisited indices stay valid.
        for (var index = output.PageCount - 1; index >= 0; index--)
        {
            if (selected.Contains(index)) continue;
            var annotations = output.Pages[index].Elements.GetArray("/Annots");
            if (annotations is not null)
            {
                for (var annotationIndex = 0; annotationIndex < annotations.Elements.Count; annotationIndex++)
                {
                    var annotation = annotations.Elements.GetDictionary(annotationIndex);
                    if (annotation?.Elements.GetName("/Subtype") == "/Widget") removedWidgets.Add(annotation);
                }
            }
            output.Pages.RemoveAt(index);
        }
        RemoveDeletedFormWidgets(output, removedWidgets);

        // After removal the kept pages stand in ascending source order, which ordered mirrors.
        // Example: selection [4,1] gives ordered [1,4]; page 4 moves from position 1 to 0.
        var ordered = selected.Order().ToList();
        for (var targetIndex = 0; targetIndex < selectedIndices.Count; targetIndex++)
        {
            var source = selectedIndices[targetIndex];
            var current = ordered.IndexOf(source);
            if (current == targetIndex) continue;
            output.Pages.MovePage(current, targetIndex);
            ordered.RemoveAt(current);
            ordered.Insert(targetIndex, source);
        }

        using var stream = new MemoryStream();
        output.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>
    /// Degrees may be any multiple of 90, negatives included (-90 % 90 is 0). The delta
    /// accumulates: -90 on a delta of 0 is stored as 270.
    /// </summary>
    public void Rotate(int index, int degrees)
    {
        EnsureLoadedForPageEditing();
        ValidateIndex(index);
        if (degrees % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degrees), "Seiten können nur in 90-Grad-Schritten gedreht werden.");

        var page = _pages[index];
        _pages[index] = page with { RotationDelta = NormalizeRotation(page.RotationDelta + degrees) };
        IsDirty = true;
    }

    /// <summary>
    /// Only the map changes; the page leaves the bytes when BuildPdf runs. At least one page must
    /// remain.
    /// </summary>
    public void Delete(int index)
    {
        EnsureLoadedForPageEditing();
        ValidateIndex(index);
        if (_pages.Count == 1)
            throw new InvalidOperationException("Die letzte Seite kann nicht gelöscht werden.");

        _pages.RemoveAt(index);
        IsDirty = true;
    }

    /// <summary>
    /// Both indices refer to the current list, and toIndex is the page's final position. Example:
    /// [A,B,C] with Move(0,2) gives [B,C,A].
    /// </summary>
    public void Move(int fromIndex, int toIndex)
    {
        EnsureLoadedForPageEditing();
        ValidateIndex(fromIndex);
        ValidateIndex(toIndex);
        if (fromIndex == toIndex) return;

        var page = _pages[fromIndex];
        _pages.RemoveAt(fromIndex);
        _pages.Insert(toIndex, page);
        IsDirty = true;
    }

    /// <summary>
    /// The target document must already own a page. After removal, the insertion point is clamped
    /// into that document's range and all numbering is rebuilt.
    /// </summary>
    public void MoveIntoDocument(int fromIndex, int toIndex, int targetDocumentNumber)
    {
        EnsureLoadedForPageEditing();
        ValidateIndex(fromIndex);
        ValidateIndex(toIndex);
        if (!_pages.Any(page => page.SourceDocumentNumber == targetDocumentNumber))
            throw new ArgumentOutOfRangeException(nameof(targetDocumentNumber));

        var page = _pages[fromIndex];
        if (fromIndex == toIndex && page.SourceDocumentNumber == targetDocumentNumber) return;

        _pages.RemoveAt(fromIndex);
        toIndex = ClampInsertionToDocument(_pages, toIndex, targetDocumentNumber);
        _pages.Insert(toIndex, page with { SourceDocumentNumber = targetDocumentNumber });
        ReplacePagesAndRenumber([.. _pages]);
        IsDirty = true;
    }

    /// <summary>
    /// insertionIndex is a gap in the current list (0..Count). It shifts down by the number of
    /// selected pages before it. Example: with 6 pages, moving {1,2} to gap 5 gives 4 remaining
    /// pages and target 3. Returns the list position of the first moved page.
    /// </summary>
    public int MovePagesIntoDocument(
        IReadOnlyCollection<int> fromIndices,
        int insertionIndex,
        int targetDocumentNumber)
    {
        EnsureLoadedForPageEditing();
        ArgumentNullException.ThrowIfNull(fromIndices);
        var sourceIndices = fromIndices.Distinct().Order().ToArray();
        if (sourceIndices.Length == 0 || sourceIndices.Length != fromIndices.Count ||
            sourceIndices.Any(index => index < 0 || index >= _pages.Count))
            throw new ArgumentException("Jede zu verschiebende Seite muss genau einmal vorhanden sein.", nameof(fromIndices));
        if (insertionIndex < 0 || insertionIndex > _pages.Count)
            throw new ArgumentOutOfRangeException(nameof(insertionIndex));
        if (!_pages.Any(page => page.SourceDocumentNumber == targetDocumentNumber))
            throw new ArgumentOutOfRangeException(nameof(targetDocumentNumber));

        var selected = sourceIndices.ToHashSet();
        // When no page changes document, the numbers stay as they are and the list is replaced
        // without renumbering.
        var changesDocument = sourceIndices.Any(index => _pages[index].SourceDocumentNumber != targetDocumentNumber);
        var moved = sourceIndices
            .Select(index => _pages[index] with { SourceDocumentNumber = targetDocumentNumber })
            .ToArray();
        var result = _pages.Where((_, index) => !selected.Contains(index)).ToList();
        var targetIndex = insertionIndex - sourceIndices.Count(index => index < insertionIndex);
        targetIndex = Math.Clamp(targetIndex, 0, result.Count);
        targetIndex = ClampInsertionToDocument(result, targetIndex, targetDocumentNumber);
        result.InsertRange(targetIndex, moved);
        // An arrangement equal to the current one returns the first selected index and leaves
        // IsDirty unchanged.
        if (result.SequenceEqual(_pages)) return sourceIndices[0];
        if (changesDocument) ReplacePagesAndRenumber(result);
        else
        {
            _pages.Clear();
            _pages.AddRange(result);
        }
        IsDirty = true;
        return targetIndex;
    }

    /// <summary>
    /// Clamps into the span from the target document's first page to one past its last. Example:
    /// pages of the target at 3–5 turn gap 8 into 6 and gap 1 into 3. Without such pages it clamps
    /// to the list bounds.
    /// </summary>
    private static int ClampInsertionToDocument(
        IReadOnlyList<PageState> pages, int insertionIndex, int targetDocumentNumber)
    {
        var first = -1;
        var last = -1;
        for (var index = 0; index < pages.Count; index++)
        {
            if (pages[index].SourceDocumentNumber != targetDocumentNumber) continue;

            first = first < 0 ? index : first;
            last = index;
        }

        return first >= 0
            ? Math.Clamp(insertionIndex, first, last + 1)
            : Math.Clamp(insertionIndex, 0, pages.Count);
    }

    /// <summary>
    /// The selected documents become one document placed where the first of their pages appeared.
    /// Pages keep their relative order, and the return value is that position. Example: documents
    /// 1:[a,b], 2:[c] and 3:[d] merged as {1,3} give [a,b,d,c] and return 0.
    /// </summary>
    public int MergeDocuments(IReadOnlyCollection<int> documentNumbers)
    {
        EnsureLoadedForPageEditing();
        ArgumentNullException.ThrowIfNull(documentNumbers);
        var selected = documentNumbers.Distinct().ToHashSet();
        if (selected.Count < 2 || selected.Any(number => !_pages.Any(page => page.SourceDocumentNumber == number)))
            throw new ArgumentException("Zum Zusammenführen müssen mindestens zwei vorhandene PDFs markiert sein.", nameof(documentNumbers));

        // Max + 1 cannot clash with an existing number before ReplacePagesAndRenumber assigns the
        // final ones.
        var mergedNumber = _pages.Max(page => page.SourceDocumentNumber) + 1;
        var mergedPages = _pages
            .Where(page => selected.Contains(page.SourceDocumentNumber))
            .Select(page => page with { SourceDocumentNumber = mergedNumber })
            .ToArray();
        var result = new List<PageState>(_pages.Count);
        var mergedPosition = -1;
        foreach (var page in _pages)
        {
            if (!selected.Contains(page.SourceDocumentNumber)) result.Add(page);
            else if (mergedPosition < 0)
            {
                mergedPosition = result.Count;
                result.AddRange(mergedPages);
            }
        }

        ReplacePagesAndRenumber(result);
        IsDirty = true;
        return mergedPosition;
    }

    /// <summary>
    /// Moves the selected pages, in ascending order, to the end as a new document and returns the
    /// position of its first page. Example: selecting {1,3} of 5 gives [0,2,4,1,3] and returns 3.
    /// At least one page must stay behind.
    /// </summary>
    public int CreateDocumentFromPages(IReadOnlyCollection<int> pageIndices)
    {
        EnsureLoadedForPageEditing();
        ArgumentNullException.ThrowIfNull(pageIndices);
        var selectedIndices = pageIndices.Distinct().Order().ToArray();
        if (selectedIndices.Length == 0 || selectedIndices.Length != pageIndices.Count ||
            selectedIndices.Any(index => index < 0 || index >= _pages.Count))
            throw new ArgumentException("Jede ausgewählte Seite muss genau einmal vorhanden sein.", nameof(pageIndices));
        if (selectedIndices.Length == _pages.Count)
            throw new InvalidOperationException("Mindestens eine Seite muss in der bisherigen PDF verbleiben.");

        var selected = selectedIndices.ToHashSet();
        var newNumber = _pages.Max(page => page.SourceDocumentNumber) + 1;
        var result = _pages
            .Where((_, index) => !selected.Contains(index))
            .ToList();
        var insertPosition = result.Count;
        result.AddRange(selectedIndices.Select(index => _pages[index] with { SourceDocumentNumber = newNumber }));
        ReplacePagesAndRenumber(result);
        IsDirty = true;
        return insertPosition;
    }

    /// <summary>
    /// List positions, ascending, of every page sharing the document number of the page at index.
    /// </summary>
    public int[] GetSourcePageIndices(int index)
    {
        ValidateIndex(index);
        var number = _pages[index].SourceDocumentNumber;
        return Enumerable.Range(0, _pages.Count)
            .Where(i => _pages[i].SourceDocumentNumber == number)
            .ToArray();
    }

    /// <summary>
    /// parts hold positions within that document (0..n-1), not list indices; each must appear
    /// exactly once, in at least two non-empty parts. All parts are placed where the document's
    /// first page was. Part 0 keeps the number and the others get new ones.
    /// </summary>
    public int PartitionSource(int index, IReadOnlyList<IReadOnlyList<int>> parts)
    {
        var sourceIndices = GetSourcePageIndices(index);
        var covered = parts.SelectMany(part => part).ToArray();
        if (parts.Count < 2 || parts.Any(part => part.Count == 0) ||
            covered.Length != sourceIndices.Length ||
            !covered.Order().SequenceEqual(Enumerable.Range(0, sourceIndices.Length)))
            throw new ArgumentException("Jede Seite muss genau einmal einem PDF-Teil zugeordnet sein; kein Teil darf leer sein.");

        var source = sourceIndices.Select(i => _pages[i]).ToArray();
        var sourceNumber = source[0].SourceDocumentNumber;
        var nextNumber = _pages.Max(page => page.SourceDocumentNumber) + 1;
        var result = new List<PageState>();
        for (var existing = 0; existing < _pages.Count; existing++)
        {
            if (existing == sourceIndices[0])
            {
                for (var part = 0; part < parts.Count; part++)
                {
                    var number = part == 0 ? sourceNumber : nextNumber + part - 1;
                    result.AddRange(parts[part].Select(j => source[j] with { SourceDocumentNumber = number }));
                }
            }
            // Pages of the partitioned document are skipped here, because the parts already hold
            // them.
            if (_pages[existing].SourceDocumentNumber != sourceNumber) result.Add(_pages[existing]);
        }

        ReplacePagesAndRenumber(result);
        IsDirty = true;
        // Position of the second part's first page. Example: a document at positions 2–4 split
        // into [[2],[0,1]] returns 3.
        return sourceIndices[0] + parts[0].Count;
    }

    /// <summary>
    /// Documents are renumbered from 1 in order of first appearance, and pages from 1 within each
    /// document. Example: document numbers [3,3,1,5] become [1,1,2,3], with page numbers [1,2,1,1]
    /// and page counts [2,2,1,1].
    /// </summary>
    private void ReplacePagesAndRenumber(IReadOnlyList<PageState> result)
    {
        var groups = result.GroupBy(page => page.SourceDocumentNumber)
            .ToArray()
            .Select((group, index) => (group.Key, Number: index + 1, Count: group.Count()))
            .ToDictionary(group => group.Key);
        var pageNumbers = new Dictionary<int, int>();
        _pages.Clear();
        foreach (var page in result)
        {
            var group = groups[page.SourceDocumentNumber];
            pageNumbers.TryGetValue(page.SourceDocumentNumber, out var pageNumber);
            pageNumbers[page.SourceDocumentNumber] = pageNumber += 1;
            _pages.Add(page with { SourceDocumentNumber = group.Number, SourcePageNumber = pageNumber, SourcePageCount = group.Count });
        }
    }

    public void ReplaceWorkingDocument(byte[] pdfBytes)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        // Only the signature is checked; the bytes are taken to have as many pages as the current
        // map.
        ValidatePreparedPdf(pdfBytes);
        if (_pages.Count < 1)
            throw new InvalidDataException("Die bearbeitete PDF-Datei enthält keine Seiten.");

        _sourceBytes = pdfBytes;
        _sourcePageCount = _pages.Count;
        // The count equals _pages.Count, so names and document numbers survive, SourceIndex
        // becomes the position and rotations are cleared. IsDirty stays set because nothing has
        // been written to disk.
        ResetPageMap(_sourcePageCount);
        IsDirty = true;
    }

    /// <summary>
    /// Without saveAsPath, the original is overwritten after it is checked for existence and write
    /// protection. Otherwise the target must end in .pdf and must not be read-only. The prepared
    /// file is checked, flushed and moved onto the target, and the workspace then points there and
    /// holds the prepared bytes as its clean source.
    /// </summary>
    public byte[] CommitPreparedPdf(
        string preparedPdfPath,
        string? saveAsPath = null,
        bool overwrite = true)
    {
        if (string.IsNullOrWhiteSpace(preparedPdfPath) || !File.Exists(preparedPdfPath))
            throw new FileNotFoundException("Die vom PDF-Editor erstellte Datei wurde nicht gefunden.", preparedPdfPath);

        var targetPath = saveAsPath is null ? FilePath : Path.GetFullPath(saveAsPath);
        if (saveAsPath is null)
        {
            EnsureOriginalCanBeOverwritten();
        }
        else
        {
            if (!string.Equals(Path.GetExtension(targetPath), ".pdf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die Zieldatei muss die Endung .pdf haben.");
            if (File.Exists(targetPath) &&
                (File.GetAttributes(targetPath) & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("Die Zieldatei ist schreibgeschützt. Wählen Sie einen anderen Namen oder Speicherort.");
        }

        var preparedBytes = File.ReadAllBytes(preparedPdfPath);
        ValidatePreparedPdf(preparedBytes);
        if (_pages.Count < 1)
            throw new InvalidDataException("Die bearbeitete PDF-Datei enthält keine Seiten.");

        // Flush the prepared file to disk before touching the user's original.
        using (var flush = new FileStream(preparedPdfPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough))
            flush.Flush(flushToDisk: true);

        // With overwrite false, an existing target makes File.Move throw, and the workspace state
        // stays unchanged.
        File.Move(preparedPdfPath, targetPath, overwrite);
        FilePath = targetPath;
        _sourceBytes = preparedBytes;
        _sourcePageCount = _pages.Count;
        // Entries keep their names only when the file is saved over the original. After Save As,
        // they are rebuilt from the new file name.
        ResetPageMap(_sourcePageCount, saveAsPath is null);
        IsDirty = false;
        return preparedBytes;
    }

    /// <summary>
    /// Checks only that the file exists and lacks the read-only attribute.
    /// </summary>
    public void EnsureOriginalCanBeOverwritten()
    {
        if (!File.Exists(FilePath))
            throw new FileNotFoundException("Die ursprüngliche PDF-Datei wurde verschoben oder gelöscht.", FilePath);
        if ((File.GetAttributes(FilePath) & FileAttributes.ReadOnly) != 0)
            throw new UnauthorizedAccessException("Die PDF-Datei ist schreibgeschützt. Entfernen Sie den Schreibschutz und versuchen Sie es erneut.");
    }

    private static int ReadPageCount(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // Import mode is enough to count pages. Only PdfReaderException is translated; other
            // exceptions pass through unchanged.
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            return document.PageCount;
        }
        catch (PdfReaderException ex)
        {
            throw new InvalidDataException("Die PDF-Datei ist beschädigt, nicht unterstützt oder kennwortgeschützt.", ex);
        }
    }

    /// <summary>
    /// Needs at least 8 bytes but compares only the first five with "%PDF-".
    /// </summary>
    private static void ValidatePreparedPdf(byte[] bytes)
    {
        // Check only the PDF signature; don't make PdfSharp parse the
        // complete document.
        if (bytes.Length < 8 ||
            bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' ||
            bytes[4] != '-')
            throw new InvalidDataException("Die PDF-Anzeige hat keine gültige PDF-Datei zum Speichern geliefert.");
    }

    /// <summary>
    /// Returns the full path. Existence is checked before the extension, so a missing file is
    /// reported as not found whatever its name.
    /// </summary>
    private static string ValidateFilePath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Es wurde keine PDF-Datei angegeben.", nameof(filePath));

        var normalized = Path.GetFullPath(filePath);
        if (!File.Exists(normalized))
            throw new FileNotFoundException("Die ausgewählte PDF-Datei wurde nicht gefunden.", normalized);
        if (!string.Equals(Path.GetExtension(normalized), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("calteFen kann nur PDF-Dateien öffnen.");

        return normalized;
    }

    private static byte[] ReadAllBytesShared(string filePath)
    {
        // Allow other processes to keep the file open while it is read.
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // A byte array length is an int, so larger files cannot be held.
        if (stream.Length > int.MaxValue)
            throw new InvalidDataException("Die PDF-Datei ist zu groß, um sie in calteFen zu bearbeiten.");

        var bytes = new byte[(int)stream.Length];
        // ReadExactly throws if the file yields fewer bytes than its reported length, for example
        // when it shrinks during the read.
        stream.ReadExactly(bytes.AsSpan());
        return bytes;
    }

    private static void RemoveDeletedFormWidgets(
        PdfDocument document, HashSet<PdfDictionary> removedWidgets)
    {
        // Nothing happens without removed widgets, an /AcroForm dictionary or its /Fields array.
        if (removedWidgets.Count == 0 ||
            document.Internals.Catalog.Elements.GetDictionary("/AcroForm") is not { } acroForm ||
            acroForm.Elements.GetArray("/Fields") is not { } rootFields) return;

        // Form fields are shared references from page annotations. Remove a
        // field hierarchy only when none of its widgets remains in the output.
        var removedFields = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Walks backwards so RemoveAt keeps unvisited positions valid. A field goes when it is
        // itself a removed widget, or when pruning empties its /Kids. Example: kids [w1,w2], both
        // removed, remove the parent too; if w2 remains, the parent stays. A field reached twice
        // throws.
        void Prune(PdfArray children)
        {
            for (var index = children.Elements.Count - 1; index >= 0; index--)
            {
                var field = children.Elements.GetDictionary(index) ??
                    throw new InvalidDataException("Die PDF-Datei enthält eine ungültige Formularstruktur.");
                if (!visited.Add(field))
                    throw new InvalidDataException("Die PDF-Datei enthält eine zyklische Formularstruktur.");

                var remove = removedWidgets.Contains(field);
                if (!remove && field.Elements.GetArray("/Kids") is { } kids &&
                    kids.Elements is { Count: > 0 })
                {
                    Prune(kids);
                    remove = kids.Elements.Count == 0;
                }
                if (remove)
                {
                    children.Elements.RemoveAt(index);
                    removedFields.Add(field);
                }
            }
        }

        Prune(rootFields);
        // The /CO calculation order drops the removed fields as well.
        if (acroForm.Elements.GetArray("/CO") is { } calculationOrder)
        {
            for (var index = calculationOrder.Elements.Count - 1; index >= 0; index--)
            {
                var field = calculationOrder.Elements.GetDictionary(index);
                if (field is not null && removedFields.Contains(field))
                    calculationOrder.Elements.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// C# % keeps the sign: -90 stays -90 and becomes 270; 450 becomes 90.
    /// </summary>
    private static int NormalizeRotation(int rotation)
    {
        var normalized = rotation % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// True only when the map lists every source page in its original position, with no added
    /// rotation.
    /// </summary>
    private bool IsIdentityPageMap()
    {
        if (_pages.Count != _sourcePageCount) return false;
        for (var i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            if (page.SourceIndex != i || page.RotationDelta != 0) return false;
        }

        return true;
    }

    /// <summary>
    /// Old entries serve as origins only when preserveNames is set and the sizes match. Otherwise
    /// fresh entries are built from the position, the file name and the page count.
    /// </summary>
    private void ResetPageMap(int pageCount, bool preserveNames = true)
    {
        PreviewIdentity = Guid.NewGuid().ToString("N");
        PageState[]? origins = preserveNames && _pages.Count == pageCount ? _pages.ToArray() : null;
        _sourcePageCount = pageCount;
        _pages.Clear();
        _pages.AddRange(Enumerable.Range(0, pageCount)
            .Select(index => origins is null
                ? new PageState(index, 0, FileName, 1, index + 1, pageCount)
                : origins[index] with { SourceIndex = index, RotationDelta = 0 }));
    }

    private void ValidateIndex(int index)
    {
        if (index < 0 || index >= _pages.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
    }
}
