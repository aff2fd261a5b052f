/*
 * Types for scanning a directory of invoices and for renaming them afterwards. A scan result lists
 * the parsed invoices, the invoice numbers that appear more than once, and a count of excluded
 * files. The rename request controls the name template and how unrecognized or duplicate invoices
 * are handled.
 */
using A;

namespace Pelnovo.Application.Contracts;

/// <summary>发票扫描请求。</summary>
public sealed class InvoiceScanRequest
{
    public string InputDirectory { get; init; } = string.Empty;
    public bool Recursive { get; init; }
}

/// <summary>发票扫描结果。</summary>
public sealed class InvoiceScanResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
	/// <summary>
	/// Defaults to zero, and it is the only field in the result that counts files left out.
	/// </summary>
	public int ExcludedCount { get; init; }
    public IReadOnlyList<InvoiceData> Invoices { get; init; } = Array.Empty<InvoiceData>();
    public IReadOnlyList<string> DuplicateNumbers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stores the given lists as they are, without copying. excludedCount defaults to zero when the
    /// caller leaves it out.
    /// </summary>
    public static InvoiceScanResult Ok(IReadOnlyList<InvoiceData> invoices, IReadOnlyList<string> duplicates, int excludedCount = 0) => new()
    {
        Success = true,
        Message = "扫描完成",
        Invoices = invoices,
        DuplicateNumbers = duplicates,
        ExcludedCount = excludedCount
    };

    /// <summary>
    /// Invoices and DuplicateNumbers stay as empty arrays, so callers can iterate over them without
    /// a null check.
    /// </summary>
    public static InvoiceScanResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>发票重命名请求。</summary>
public sealed class InvoiceRenameRequest
{
    /// <summary>命名模板（例 {销售方}_{发票号}_{金额}）。</summary>
    public string Template { get; init; } = "{销售方}_{发票号}_{金额}";

    /// <summary>是否跳过未识别字段的文件。</summary>
    public bool SkipUnrecognized { get; init; } = true;

    /// <summary>重复号码前缀。</summary>
    public bool PrefixDuplicates { get; init; } = true;
}
