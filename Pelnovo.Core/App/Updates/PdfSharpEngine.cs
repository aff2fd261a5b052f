/*
 * Implements the engine port over PDFsharp. Merge, Split and Compress open each input in Import
 * mode and copy its pages into a new PdfDocument. CleanMetadata opens the input in Modify mode and
 * saves it to the output path. After each save, these methods call PdfProducerNormalizer to
 * rewrite the Producer entry in place. Redaction, encryption, archiving, page reading and image
 * extraction are forwarded to other classes. The static constructor registers code pages before
 * any method of this type opens a document.
 */
using A;
using Reporting.Models;
using Pelnovo.Domain.Enums;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace App.Updates;

/// <summary>
/// PDF engine adapter: implements the document ports over PDFsharp.
/// </summary>
public sealed class PdfSharpEngine : IPdfEngine
{
    /// <summary>
    /// A static constructor runs before the first use of the type, so the legacy code page provider
    /// is registered before any PdfReader.Open here; RegisterCodePages itself ignores repeat calls.
    /// </summary>
    static PdfSharpEngine()
    {
        PdfSharpSetup.RegisterCodePages();
    }
    public int GetPageCount(string path)
    {
        // Import mode is enough to read the page count, and the document is disposed when the
        // method returns.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    /// <summary>
    /// Pages are appended in input order. Each section records the file name without extension and
    /// the zero-based index of its first page: inputs a.pdf (3 pages), b.pdf (0), c.pdf (2) give
    /// sections (a,0) and (c,3).
    /// </summary>
    public void Merge(IReadOnlyList<string> inputPaths, string outputPath, bool addBookmarks = true)
    {
        using var target = new PdfDocument();
        target.Options.CompressContentStreams = true;
        var sections = new List<(string Title, int FirstPage)>();

        for (int i = 0; i < inputPaths.Count; i++)
        {
            using var source = PdfReader.Open(inputPaths[i], PdfDocumentOpenMode.Import);
            // The page count before this source's pages are appended is the zero-based index of
            // its first page.
            int first = target.PageCount;
            foreach (var page in source.Pages) target.AddPage(page);

            // A source that contributes no pages is not a section — its marker would
            // dangle past PageCount and fail the whole merge on Save
            if (target.PageCount > first)
                sections.Add((Path.GetFileNameWithoutExtension(inputPaths[i]), first));
        }

        // Bookmarks (when asked for): one parent for the merged document, one per source file
        if (addBookmarks && target.PageCount > 0)
        {
            // The root outline points at page 0 and each child at its section's first page; a
            // merge with no pages gets no outlines.
            var root = target.Outlines.Add("合并文档", target.Pages[0]);
            foreach (var (title, first) in sections)
            {
                root.Outlines.Add(title, target.Pages[first]);
            }
        }

        Prepare(outputPath);
        target.Save(outputPath);
        // Runs after Save because it edits the written file's bytes rather than the document
        // object.
        PdfProducerNormalizer.Normalize(outputPath);
    }

    /// <summary>
    /// Ranges are 1-based and inclusive: range 2..4 copies source.Pages[1] to [3]. One file is
    /// written per range, and the paths are returned in range order.
    /// </summary>
    public IReadOnlyList<string> Split(string inputPath, IReadOnlyList<PageRange> ranges, string outputFolder, string nameTemplate)
    {
        string name = Path.GetFileNameWithoutExtension(inputPath);
        var outputs = new List<string>();
        // The folder itself is created here rather than through Prepare, because outputFolder is
        // already a directory path.
        Directory.CreateDirectory(outputFolder);

        using var source = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);

        for (int i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            using var part = new PdfDocument();
            part.Options.CompressContentStreams = true;
            for (int page = range.Start; page <= range.End; page++) part.AddPage(source.Pages[page - 1]);

            // The index passed to the template is the range's 1-based position in the list, not a
            // page number.
            string baseName = FormatPartName(nameTemplate, name, i + 1, range);
            string path = Path.Combine(outputFolder, EnsurePdfExtension(baseName));
            part.Save(path);
            PdfProducerNormalizer.Normalize(path);
            outputs.Add(path);
        }

        return outputs;
    }

    public void Compress(string inputPath, string outputPath, CompressionLevel level)
    {
        using var source = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
        using var target = new PdfDocument();
        // Level None turns stream compression off and sets NoCompression; any other level only
        // enables content stream compression.
        target.Options.CompressContentStreams = level != CompressionLevel.None;
        target.Options.NoCompression = level == CompressionLevel.None;

        // Imported content streams are compressed on save only once the page has read them as
        // its contents.
        foreach (var page in source.Pages) _ = target.AddPage(page).Contents;

        Prepare(outputPath);
        target.Save(outputPath);
        PdfProducerNormalizer.Normalize(outputPath);
    }

    /// <summary>
    /// File size comes from the file system; the other values come from the document's Info
    /// dictionary, with missing strings as empty and unset dates as null.
    /// </summary>
    public global::A.PdfMetadata ReadMetadata(string path)
    {
        var info = new FileInfo(path);

        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var metadata = document.Info;

        // HasHiddenLayers is true only when the whole /OCProperties /D /OFF chain exists and its
        // array has at least one element; any missing link yields null, and null > 0 is false.
        return new global::A.PdfMetadata
        {
            FilePath = path,
            PageCount = document.PageCount,
            SizeBytes = info.Length,
            Author = metadata.Author ?? string.Empty,
            Creator = metadata.Creator ?? string.Empty,
            Producer = metadata.Producer ?? string.Empty,
            CreationDate = ToNullable(metadata.CreationDate),
            ModificationDate = ToNullable(metadata.ModificationDate),
            // A layer is hidden when the default configuration (/OCProperties /D) names it in /OFF.
            HasHiddenLayers = document.Internals.Catalog.Elements.GetDictionary("/OCProperties")?.Elements.GetDictionary("/D")?.Elements.GetArray("/OFF")?.Elements.Count > 0,
            EmbeddedObjectCount = CountEmbeddedObjects(document)
        };
    }

    public void CleanMetadata(string inputPath, string outputPath)
    {
        using var document = PdfReader.Open(inputPath, PdfDocumentOpenMode.Modify);
        PdfMetadataCleaner.ClearMetadata(document);
        // Embedded files go too (the /EmbeddedFiles name tree and /FileAttachment annotations);
        // hidden layers are only reported, not removed.
        document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.Remove("/EmbeddedFiles");
        // ToList collects the annotations before any removal, because FileAttachments lazily walks
        // the same /Annots arrays and removing during that walk would shift the indices it reads.
        foreach (var (annotations, item) in FileAttachments(document).ToList()) annotations.Elements.Remove(item);
        Prepare(outputPath);
        document.Save(outputPath);
        PdfProducerNormalizer.Normalize(outputPath);
    }

    public IReadOnlyList<DocumentPage> ReadPages(string path)
    {
        return PdfTextExtractor.ReadPages(path);
    }

    public IReadOnlyList<string> ExtractImages(string path)
    {
        return PdfTextExtractor.ExtractImages(path);
    }

    public RedactionReport Redact(string inputPath, string outputPath, IReadOnlyList<string> keywords, bool clearMetadata) => PdfTextRedactor.Redact(inputPath, outputPath, keywords, clearMetadata);

    public void Encrypt(string inputPath, string outputPath, PdfSecurityOptions settings) => PdfEncryptor.Encrypt(inputPath, outputPath, settings);

    public ArchiveReport CreateArchive(string inputPath, string outputPath, PdfAConformance conformance) => PdfAArchiver.CreateArchive(inputPath, outputPath, conformance);
    
    /// <summary>
    /// Sums the embedded-file name-tree entries and the /FileAttachment annotations; a file
    /// reachable both ways counts twice.
    /// </summary>
    private static int CountEmbeddedObjects(PdfDocument document)
    {
        return CountNames(document.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles"))
               + FileAttachments(document).Count();
    }

    /// <summary>Entries of a name tree: /Names holds key/value pairs, /Kids are counted down.</summary>
    private static int CountNames(PdfDictionary? node)
    {
        if (node == null) return 0;
        // /Names alternates key and value, so six elements are three entries.
        int count = (node.Elements.GetArray("/Names")?.Elements.Count ?? 0) / 2;
        var kids = node.Elements.GetArray("/Kids");
        // Each /Kids node is a subtree counted by recursion; a kid that is not a dictionary adds 0
        // through the null check.
        for (int i = 0; i < (kids?.Elements.Count ?? 0); i++) count += CountNames(kids!.Elements.GetDictionary(i));
        return count;
    }

    /// <summary>The /FileAttachment annotations of every page, with the /Annots array holding each.</summary>
    private static IEnumerable<(PdfArray Annotations, PdfItem Item)> FileAttachments(PdfDocument document)
    {
        foreach (var page in document.Pages)
        {
            var annotations = page.Elements.GetArray("/Annots");
            for (int i = 0; i < (annotations?.Elements.Count ?? 0); i++)
            {
                // Yields the array with each item so a caller can remove the annotation from the
                // array it belongs to.
                if (annotations!.Elements.GetDictionary(i)?.Elements.GetName("/Subtype") == "/FileAttachment")
                    yield return (annotations, annotations.Elements[i]);
            }
        }
    }

    private static DateTime? ToNullable(DateTime date)
    {
        // PDFsharp reports an absent date as DateTime.MinValue, which is mapped to null.
        return date == DateTime.MinValue ? null : date;
    }

    private static string FormatPartName(string template, string name, int index, PageRange range)
    {
        // A blank template falls back to the default pattern. Name "report" and index 2 give
        // "report_第2部分".
        string pattern = string.IsNullOrWhiteSpace(template) ? "{name}_第{index}部分" : template;
        return pattern.Replace("{name}", name).Replace("{index}", index.ToString()).Replace("{range}", range.ToString());
    }

    private static string EnsurePdfExtension(string name)
    {
        // The check ignores case, so "Part.PDF" is kept as is and "Part" becomes "Part.pdf".
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
    }

    private static void Prepare(string path)
    {
        // Save() fails when the folder does not exist, and nobody else creates it
        string? folder = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and then nothing is created.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    }
}
