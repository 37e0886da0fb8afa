/*
 * Appends PDF files to an in-memory PDF and returns a workspace that holds the merged bytes and
 * the origin of each page. Append checks the paths first. It opens every input through
 * OpenValidated, which rejects encrypted, empty, XFA, certified or signed files, form files with
 * actions, and files whose widgets don't match their form fields. AppendDocument then copies each
 * source's pages, carries the source's AcroForm along with the page import and hands that copy to
 * MergeAcroForm. MergeAcroForm renames clashing root field names and all form resources before
 * joining the fields. The saved result is reopened and put through the same checks before the
 * workspace is built.
 */
using System.IO;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CalteFen;

internal static class PdfMerge
{
    /// <summary>
    /// Each added file becomes a new source document, numbered one past the highest number in the
    /// page list; with no list given, every current page counts as document 1. The additionIndex
    /// used for form renaming is the 1-based position in addedPaths, not that document number. For
    /// example, a list holding documents 1 and 2 plus two added files gives documents 3 and 4 with
    /// addition indices 1 and 2.
    /// </summary>
    internal static PdfWorkspace Append(
        byte[] currentPdf,
        IReadOnlyList<string> addedPaths,
        string currentFilePath,
        IReadOnlyList<PageState>? currentPages = null)
    {
        ArgumentNullException.ThrowIfNull(currentPdf);
        ArgumentNullException.ThrowIfNull(addedPaths);
        if (currentPdf.Length == 0) throw new InvalidDataException("Die aktuelle PDF-Datei ist leer.");
        if (addedPaths.Count == 0)
            throw new ArgumentException("Wählen Sie mindestens eine PDF-Datei zum Hinzufügen aus.", nameof(addedPaths));
        // ToArray checks every path before any file is opened, so a bad path late in the list
        // fails before any merge work.
        var currentPath = ValidateCurrentPath(currentFilePath);
        var paths = addedPaths.Select(ValidateSourcePath).ToArray();

        using var currentMemory = new MemoryStream(currentPdf, writable: false);
        // Modify mode lets pages be added to this document; the byte array is read-only, and the
        // result is written to a separate stream below.
        using var output = OpenValidated(currentMemory, PdfDocumentOpenMode.Modify, "Die aktuelle PDF-Datei");
        if (currentPages is not null && currentPages.Count != output.PageCount)
            throw new InvalidDataException("Die Seitenzuordnung passt nicht zur aktuellen PDF.");
        var pages = currentPages is null
            ? Enumerable.Range(0, output.PageCount).Select(page => new PageState(
                page, 0, Path.GetFileName(currentPath), 1, page + 1, output.PageCount)).ToList()
            : currentPages.ToList();
        // OpenValidated guarantees at least one page, and a supplied list must match that count,
        // so pages is never empty and Max can't fail.
        var nextDocumentNumber = pages.Max(page => page.SourceDocumentNumber) + 1;
        for (var index = 0; index < paths.Length; index++)
        {
            using var sourceStream = new FileStream(
                paths[index], FileMode.Open, FileAccess.Read, FileShare.Read);
            // Import mode is what PDFsharp requires for a document whose pages are passed to
            // AddPage on another document.
            using var source = OpenValidated(sourceStream, PdfDocumentOpenMode.Import, Path.GetFileName(paths[index]));
            AppendDocument(output, source, index + 1);
            pages.AddRange(Enumerable.Range(0, source.PageCount).Select(page => new PageState(
                page, 0, Path.GetFileName(paths[index]), nextDocumentNumber, page + 1, source.PageCount)));
            nextDocumentNumber++;
        }
        var mergedPageCount = output.PageCount;
        byte[] merged;
        using (var memory = new MemoryStream())
        {
            output.Save(memory, closeStream: false);
            merged = memory.ToArray();
        }
        // Reopening the saved bytes applies every OpenValidated rule to the combined file, so a
        // merged form whose widgets no longer match its fields is rejected, and a lost page is
        // caught by the count check.
        using (var mergedMemory = new MemoryStream(merged, writable: false))
        using (var mergedDocument = OpenValidated(mergedMemory, PdfDocumentOpenMode.Import, "Die zusammengeführte PDF-Datei"))
        {
            if (mergedDocument.PageCount != mergedPageCount)
                throw new InvalidDataException("Die zusammengeführte PDF-Datei enthält nicht alle Seiten.");
        }
        // Nothing is written to currentPath here; the merged bytes live only in the returned
        // workspace.
        var workspace = PdfWorkspace.FromPreparedPdf(currentPath, merged, mergedPageCount, pages);
        workspace.MarkDirty();
        return workspace;
    }

    /// <summary>
    /// The current path must be absolute and end in .pdf, compared case-insensitively; unlike a
    /// source path, it need not exist.
    /// </summary>
    private static string ValidateCurrentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Der Pfad der aktuellen PDF-Datei ist ungültig.", nameof(path));
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Die aktuelle Datei muss die Dateiendung .pdf haben.", nameof(path));
        return fullPath;
    }

    private static string ValidateSourcePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Es wurde keine PDF-Datei zum Hinzufügen angegeben.", nameof(path));
        // Relative source paths are resolved against the process's current directory before the
        // extension and existence checks.
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Zum Zusammenführen können nur PDF-Dateien ausgewählt werden.");
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Die hinzuzufügende PDF-Datei wurde nicht gefunden.", fullPath);
        return fullPath;
    }

    /// <summary>
    /// Rule failures thrown inside the try pass through the catch unchanged. The listed parser and
    /// runtime exceptions from malformed input are wrapped into one InvalidDataException that names
    /// label, while other types, such as I/O errors, are rethrown as they are. In every failing
    /// case the document is disposed first.
    /// </summary>
    private static PdfDocument OpenValidated(Stream stream, PdfDocumentOpenMode mode, string label)
    {
        PdfDocument? document = null;
        try
        {
            document = PdfReader.Open(stream, mode);
            // PDFsharp reports IsEncrypted as false once a file is open; an encrypted file still
            // carries its encryption dictionary.
            if (document.SecuritySettings.IsEncrypted || document.SecurityHandler.Elements.ContainsKey("/Filter"))
                throw new InvalidDataException(
                    $"{label} ist verschlüsselt. Kennwortgeschützte PDF-Dateien können nicht zusammengeführt werden.");
            // AppendDocument reads Pages[0], and Append needs a non-empty page list.
            if (document.PageCount < 1)
                throw new InvalidDataException($"{label} enthält keine Seiten.");
            var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            if (acroForm?.Elements.ContainsKey("/XFA") == true ||
                document.Internals.Catalog.Elements.ContainsKey("/Perms"))
                throw new InvalidDataException(
                    $"{label} enthält ein XFA-Formular oder eine Zertifizierung und kann nicht sicher zusammengeführt werden.");
            // Catalog actions and JavaScript are only looked for when a form is present; a file
            // without /AcroForm goes straight to the widget check.
            if (acroForm is not null)
            {
                if (acroForm.Elements.ContainsKey("/CO") ||
                    document.Internals.Catalog.Elements.ContainsKey("/AA") ||
                    document.Internals.Catalog.Elements.ContainsKey("/OpenAction") ||
                    document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.ContainsKey("/JavaScript") == true)
                    throw new InvalidDataException(
                        $"{label} enthält Formularberechnungen oder Dokumentaktionen und kann nicht sicher zusammengeführt werden.");
                // EnumerateFields walks the whole field tree, so a signature or an action on a
                // nested kid is rejected just like one on a root field.
                foreach (var field in EnumerateFields(acroForm.Elements.GetArray("/Fields")))
                {
                    if (field.Elements.GetName("/FT") == "/Sig")
                        throw new InvalidDataException(
                            $"{label} enthält Signaturfelder. Signierte PDF-Dateien können nicht sicher zusammengeführt werden.");
                    if (field.Elements.ContainsKey("/AA") || field.Elements.ContainsKey("/A"))
                        throw new InvalidDataException(
                            $"{label} enthält Formularaktionen und kann nicht sicher zusammengeführt werden.");
                }
            }
            // This runs for files without a form too; there, any widget annotation on a page
            // fails, because no field represents it.
            ValidateWidgetTree(document, acroForm, label);
            return document;
        }
        catch (Exception exception)
        {
            document?.Dispose();
            if (exception is
                PdfReaderException or ArgumentException or InvalidOperationException or FormatException or
                IndexOutOfRangeException or NullReferenceException or
                InvalidCastException)
                throw new InvalidDataException(
                    $"{label} ist beschädigt, nicht unterstützt oder kennwortgeschützt.", exception);
            throw;
        }
    }

    /// <summary>
    /// The source form is hung under a fresh key in the first page's /Resources, so the page import
    /// copies it along with that page; the copy is then taken back out of the imported page. The
    /// finally block restores the source page's /Resources entry, or removes it if the page had
    /// none, even when the import throws.
    /// </summary>
    private static void AppendDocument(PdfDocument output, PdfDocument source, int additionIndex)
    {
        var sourceForm = source.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        var firstSourcePage = source.Pages[0];
        var firstSourceResources = firstSourcePage.Elements.GetDictionary("/Resources");
        var originalResourcesItem = firstSourcePage.Elements["/Resources"];
        // A new GUID per call keeps the temporary key from matching an existing resource name.
        var temporaryKey = $"/calteFenMergeForm{Guid.NewGuid():N}";
        PdfDictionary? importedPageForm = null;
        if (sourceForm is not null)
        {
            firstSourceResources ??= new PdfDictionary(source);
            firstSourcePage.Elements["/Resources"] = firstSourceResources;
            firstSourceResources.Elements[temporaryKey] = sourceForm.Reference ?? (PdfItem)sourceForm;
        }

        try
        {
            for (var page = 0; page < source.PageCount; page++)
            {
                var imported = output.AddPage(source.Pages[page]);
                if (page == 0 && sourceForm is not null)
                {
                    var resources = imported.Elements.GetDictionary("/Resources")!;
                    // If the key does not come through as a dictionary, the form was not carried
                    // over, so the merge stops instead of dropping fields.
                    importedPageForm = resources.Elements.GetDictionary(temporaryKey)
                        ?? throw new InvalidDataException("Die Formularfelder konnten nicht vollständig übernommen werden.");
                    // The key is removed from the imported copy and from the source at once; the
                    // finally block repeats the source removal for the failure path.
                    resources.Elements.Remove(temporaryKey);
                    firstSourceResources!.Elements.Remove(temporaryKey);
                }
            }
        }
        finally
        {
            firstSourceResources?.Elements.Remove(temporaryKey);
            if (sourceForm is not null)
            {
                if (originalResourcesItem is null) firstSourcePage.Elements.Remove("/Resources");
                else firstSourcePage.Elements["/Resources"] = originalResourcesItem;
            }
        }
        // Forms are merged only after all pages of this source are in, and only when the source
        // had an AcroForm.
        if (importedPageForm is not null) MergeAcroForm(output, importedPageForm, additionIndex);
    }

    /// <summary>
    /// When the output has no form yet, the imported form is installed whole, with no renaming. An
    /// imported form without fields adds nothing, not even its /DR or /NeedAppearances.
    /// </summary>
    private static void MergeAcroForm(PdfDocument output, PdfDictionary imported, int additionIndex)
    {
        var target = output.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        if (target is null)
        {
            output.Internals.Catalog.Elements["/AcroForm"] = imported.Reference ?? (PdfItem)imported;
            return;
        }
        var importedFields = imported.Elements.GetArray("/Fields");
        if (importedFields is null || importedFields.Elements.Count == 0) return;
        var targetFields = target.Elements.GetArray("/Fields");
        if (targetFields is null)
        {
            targetFields = new PdfArray(output);
            target.Elements["/Fields"] = targetFields;
        }
        // Only root /T names need to be unique, because kid names are qualified by their parent.
        // If two roots share a name, their fields are treated as one field. For example, a
        // clashing "Name" becomes "calteFen1_Name", or "calteFen1_Name_" if that name is taken
        // too.
        var usedNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in RootFields(targetFields))
            usedNames.Add(field.Elements.GetString("/T"));
        foreach (var field in RootFields(importedFields))
        {
            var name = field.Elements.GetString("/T");
            if (usedNames.Add(name)) continue;
            var renamed = $"calteFen{additionIndex}_{name}";
            while (!usedNames.Add(renamed)) renamed += "_";
            // The original name is kept as /TU, the name shown to users, but only when the field
            // has none, so the visible label stays the same.
            if (!field.Elements.ContainsKey("/TU")) field.Elements.SetString("/TU", name);
            field.Elements.SetString("/T", renamed);
        }

        // This runs before the /DA rewrite below, which needs its old-to-new name map.
        var resourceNames = MergeFormResources(output, target, imported, additionIndex);
        // The imported form's own /DA and /Q defaults stop applying once its fields sit under the
        // target form, so root fields without their own value get a copy; kids inherit from their
        // parents.
        foreach (var field in RootFields(importedFields))
        {
            if (!field.Elements.ContainsKey("/DA") && imported.Elements["/DA"] is { } defaultAppearance)
                field.Elements["/DA"] = defaultAppearance.Clone();
            if (!field.Elements.ContainsKey("/Q") && imported.Elements["/Q"] is { } quadding)
                field.Elements["/Q"] = quadding.Clone();
        }
        // This runs after the copy above, so copied /DA strings are rewritten too. For example,
        // "/Helv 12 Tf" becomes "/calteFen2_Helv 12 Tf". Names without a mapping stay as they are.
        foreach (var field in EnumerateFields(importedFields))
        {
            // The pattern matches PDF name tokens: a slash, then characters up to whitespace or a
            // delimiter.
            if (field.Elements["/DA"] is PdfString appearance)
                field.Elements.SetString("/DA", Regex.Replace(
                    appearance.Value,
                    @"/[^\s/<>\[\](){}%]+",
                    match => resourceNames.GetValueOrDefault(match.Value, match.Value)));
        }
        // The same field items are appended, so kids and widgets already linked to them need no
        // change.
        foreach (var item in importedFields.Elements)
            targetFields.Elements.Add(item);
        // NeedAppearances is only ever switched on here, never off, so a target that already needs
        // appearances keeps that need.
        if (imported.Elements.GetBoolean("/NeedAppearances"))
            target.Elements.SetBoolean("/NeedAppearances", true);
    }

    /// <summary>
    /// Returns the old-to-new key map that /DA rewriting uses. When the imported form has no /DR,
    /// the map is empty and the target /DR is left untouched. Candidates are checked against every
    /// key in every target category. For example, if the target already holds /calteFen2_F1 from an
    /// earlier merge, the new name becomes /calteFen2_F1_.
    /// </summary>
    private static Dictionary<string, string> MergeFormResources(
        PdfDocument output, PdfDictionary target, PdfDictionary imported, int additionIndex)
    {
        // Every imported resource key is renamed, even without a clash. One key gets one name
        // across all categories. For example, /F1 becomes /calteFen2_F1.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var importedResources = imported.Elements.GetDictionary("/DR");
        if (importedResources is null) return names;
        // A missing target /DR is created and attached.
        var targetResources = target.Elements.GetDictionary("/DR") ?? new PdfDictionary(output);
        target.Elements["/DR"] = targetResources;
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in targetResources.Elements.Keys)
            if (targetResources.Elements.GetDictionary(category) is { } existing)
                used.UnionWith(existing.Elements.Keys);
        foreach (var category in importedResources.Elements.Keys)
        {
            if (importedResources.Elements.GetDictionary(category) is not { } importedCategory) continue;
            foreach (var key in importedCategory.Elements.Keys)
            {
                // /DA strings name resources without a category, so a key seen in an earlier
                // category keeps the name it got there.
                if (names.ContainsKey(key)) continue;
                // key[1..] drops the leading slash of the PDF name before the prefix is added.
                var candidate = $"/calteFen{additionIndex}_{key[1..]}";
                while (!used.Add(candidate)) candidate += "_";
                names.Add(key, candidate);
            }
        }

        foreach (var category in importedResources.Elements.Keys)
        {
            // Non-dictionary entries in /DR have no keys to rename; they are copied only when the
            // target lacks that entry, and never overwrite it.
            if (importedResources.Elements.GetDictionary(category) is not { } importedCategory)
            {
                if (!targetResources.Elements.ContainsKey(category))
                    targetResources.Elements[category] = importedResources.Elements[category]!;
                continue;
            }
            // Existing target entries stay in place, and imported ones are added under their new
            // names; those names were checked against used, so they can't overwrite an existing
            // entry.
            var targetCategory = targetResources.Elements.GetDictionary(category) ?? new PdfDictionary(output);
            targetResources.Elements[category] = targetCategory;
            foreach (var key in importedCategory.Elements.Keys)
                targetCategory.Elements[names[key]] = importedCategory.Elements[key]!;
        }
        return names;
    }

    /// <summary>
    /// Requires a one-to-one match, by object identity, between widget annotations on pages and
    /// widget-typed nodes in the form's field tree. Each page widget must be in the tree and appear
    /// only once across all /Annots arrays, and each widget node in the tree must be on some page.
    /// A widget listed twice, even on the same page, fails the assignedWidgets check, and a
    /// non-dictionary annotation entry is rejected by RootFields.
    /// </summary>
    private static void ValidateWidgetTree(PdfDocument document, PdfDictionary? form, string label)
    {
        var representedFields = new HashSet<PdfDictionary>(
            EnumerateFields(form?.Elements.GetArray("/Fields")),
            ReferenceEqualityComparer.Instance);
        var assignedWidgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var page in document.Pages)
        {
            var annotations = page.Elements.GetArray("/Annots");
            if (annotations is null) continue;
            foreach (var annotation in RootFields(annotations))
            {
                if (annotation.Elements.GetName("/Subtype") != "/Widget") continue;
                if (!representedFields.Contains(annotation) || !assignedWidgets.Add(annotation))
                    throw new InvalidDataException(
                        $"{label} enthält nicht eindeutig zugeordnete Formularfelder und kann nicht sicher zusammengeführt werden.");
            }
        }
        if (representedFields.Any(field =>
                field.Elements.GetName("/Subtype") == "/Widget" && !assignedWidgets.Contains(field)))
            throw new InvalidDataException(
                $"{label} enthält Formularfelder ohne zugehörige Seite und kann nicht sicher zusammengeführt werden.");
    }

    /// <summary>
    /// Yields the direct entries of a field or annotation array, each read as a dictionary, and
    /// throws on the first entry that isn't one. Because it is lazy, the error appears while the
    /// caller iterates; a null array yields nothing.
    /// </summary>
    private static IEnumerable<PdfDictionary> RootFields(PdfArray? fields)
    {
        if (fields is null) yield break;
        for (var index = 0; index < fields.Elements.Count; index++)
            yield return fields.Elements.GetDictionary(index)
                ?? throw new InvalidDataException("Die PDF-Datei enthält eine ungültige Formularstruktur.");
    }

    /// <summary>
    /// Walks a field tree depth-first with an explicit stack, yielding each node before its kids.
    /// Roots come out last-to-first, because the stack pops what was pushed last. A node reached
    /// twice, through a cycle or by being listed under two parents, throws, so every yielded node
    /// is distinct.
    /// </summary>
    private static IEnumerable<PdfDictionary> EnumerateFields(PdfArray? fields)
    {
        // The roots are read in full when iteration starts, so a bad root entry throws on the
        // first MoveNext.
        var pending = new Stack<PdfDictionary>(RootFields(fields));
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        while (pending.TryPop(out var field))
        {
            if (!visited.Add(field))
                throw new InvalidDataException("Die PDF-Datei enthält eine zyklische Formularstruktur.");
            yield return field;
            foreach (var kid in RootFields(field.Elements.GetArray("/Kids")))
                pending.Push(kid);
        }
    }

}
