/*
 * Request and result types for redacting every PDF in a directory. The request uses empty strings
 * and empty lists as defaults, and it clears metadata unless the caller opts out. The result is
 * built only through the Ok and Fail factories. Ok records per-file counts, while Fail carries
 * nothing but a message.
 */
using Pelnovo.Domain.Enums;

namespace Pelnovo.Application.Contracts;

/// <summary>
/// 批量脱敏请求：将目录下每个 PDF 逐一脱敏。
/// </summary>
public sealed class BatchRedactionRequest
{
    public string InputDirectory { get; init; } = string.Empty;

    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false, so unless it is set only the top-level directory is included.
    /// </summary>
    public bool Recursive { get; init; }

    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SensitiveFieldRule> FieldRules { get; init; } = Array.Empty<SensitiveFieldRule>();

    /// <summary>
    /// Defaults to true, so an initializer that omits this property still requests metadata
    /// clearing.
    /// </summary>
    public bool ClearMetadata { get; init; } = true;
}

/// <summary>批量脱敏结果。</summary>
public sealed class BatchRedactionResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>成功脱敏的文件数。</summary>
    public int SucceededCount { get; init; }

    /// <summary>跳过的文件数。</summary>
    public int SkippedCount { get; init; }

    /// <summary>处理失败的文件数。</summary>
    public int FailedCount { get; init; }

    /// <summary>所有成功文件累计的命中条数。</summary>
    public int TotalHitCount { get; init; }

    /// <summary>每个失败文件的原因列表。</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Reports Success as true even when failed is above zero, so callers have to check FailedCount
    /// as well. A null failures argument becomes an empty list, and any other sequence is copied
    /// with ToList.
    /// </summary>
    public static BatchRedactionResult Ok(
        string outputDir,
        int succeeded,
        int skipped,
        int failed,
        int totalHits,
        IEnumerable<string>? failures = null)
        => new()
        {
            Success = true,
            Message = "批量脱敏完成",
            OutputDirectory = outputDir,
            SucceededCount = succeeded,
            SkippedCount = skipped,
            FailedCount = failed,
            TotalHitCount = totalHits,
            Failures = failures?.ToList() ?? new List<string>()
        };

    /// <summary>
    /// All counts stay at zero and Failures stays an empty array, so only Message says what went
    /// wrong.
    /// </summary>
    public static BatchRedactionResult Fail(string message) => new() { Success = false, Message = message };
}
