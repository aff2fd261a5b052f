/*
 * Declares the PDF operations the application can call. Quick reads such as page count, file info,
 * size, metadata and field values are synchronous and take an input path. Heavier work is async:
 * it takes a request object and an optional cancellation token, and returns a result object that
 * carries a success flag and a message. Invoice renaming depends on an earlier scan, because
 * RenameInvoicesAsync consumes the InvoiceScanResult that ScanInvoicesAsync produced.
 */
namespace App.Invoices;

using Pelnovo.Application.Contracts;
using Pelnovo.Domain.Enums;

public interface IPdfService
{
    public int GetPageCount(string inputPath);

    public PdfFileInfo GetFileInfo(string inputPath);

    /// <summary>
    /// The file's size in readable form (such as 1.2 MB).
    /// </summary>
    public string GetFileSize(string inputPath);

    /// <summary>
    /// Reported separately from IsOcrAvailable, and DocumentRecognition also carries its own
    /// OcrAvailable flag.
    /// </summary>
    public bool IsTextRecognitionAvailable { get; }

    /// <summary>
    /// Only the selected rules are applied, and the matched values come back in
    /// DocumentRecognition.FieldValues keyed by rule.
    /// </summary>
    public Task<DocumentRecognition> RecognizeDocumentAsync(string inputPath, IReadOnlyList<SensitiveFieldRule> selectedRules, CancellationToken ct = default);

    public Task<PdfOperationResult> MergeAsync(MergeRequest request, CancellationToken ct = default);

    public Task<PdfOperationResult> SplitAsync(SplitRequest request, CancellationToken ct = default);

    public Task<PdfOperationResult> CompressAsync(CompressRequest request, CancellationToken ct = default);

    public A.PdfMetadata ReadMetadata(string inputPath);

    public Task<PdfOperationResult> CleanMetadataAsync(MetadataCleanRequest request, CancellationToken ct = default);

    public Task<PdfOperationResult> ProtectPdfAsync(PdfSecurityRequest request, CancellationToken ct = default);

    public Task<RedactionResult> RedactAsync(RedactionRequest request, CancellationToken ct = default);

    /// <summary>
    /// Works on text the caller already has rather than on a file, unlike GetFieldValues, which
    /// takes a path.
    /// </summary>
    public IReadOnlyList<string> FindSensitiveMatches(string text, IReadOnlyList<SensitiveFieldRule> rules);

    /// <summary>
    /// The values the rules find in the file's text. Throws when the file cannot be read.
    /// </summary>
    public IReadOnlyList<string> GetFieldValues(string inputPath, IReadOnlyList<SensitiveFieldRule> rules);

    public Task<DiffResult> CompareAsync(DiffRequest request, CancellationToken ct = default);

    public Task<ArchiveResult> ArchiveAsync(ArchiveRequest request, CancellationToken ct = default);

    /// <summary>
    /// The progress callback is optional and receives plain integers, and the outcome is summarized
    /// in per-file counts.
    /// </summary>
    public Task<BatchRedactionResult> BatchRedactAsync(BatchRedactionRequest request, IProgress<int>? progress = null, CancellationToken ct = default);

    public Task<InvoiceScanResult> ScanInvoicesAsync(InvoiceScanRequest request, CancellationToken ct = default);

    /// <summary>
    /// Pass the result of ScanInvoicesAsync here, so ScanInvoicesAsync has to run first.
    /// </summary>
    public Task<PdfOperationResult> RenameInvoicesAsync(InvoiceScanResult scanResult, InvoiceRenameRequest request, CancellationToken ct = default);

    public Task<PdfOperationResult> RunOcrAsync(OcrRequest request, CancellationToken ct = default);

    public bool IsOcrAvailable { get; }

    public IReadOnlyList<string> OcrLanguages { get; }
}
