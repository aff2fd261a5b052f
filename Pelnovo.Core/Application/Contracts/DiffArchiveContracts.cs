/*
 * Request and result pairs for comparing two PDFs and for converting a PDF to an archival PDF/A
 * form. Each result carries a success flag, a nullable outcome report and a message. Ok supplies
 * the report along with a fixed message. Fail leaves the outcome null, so callers should check
 * Success before reading Outcome.
 */
using Pelnovo.Domain.Enums;

namespace Pelnovo.Application.Contracts;

/// <summary>PDF 差异对比请求。</summary>
public sealed class DiffRequest
{
    /// <summary>原版 PDF 绝对路径。</summary>
    public string OriginalPath { get; init; } = string.Empty;

    /// <summary>修订版 PDF 绝对路径。</summary>
    public string RevisedPath { get; init; } = string.Empty;
}

/// <summary>PDF 差异对比结果。</summary>
public sealed class DiffResult
{
    /// <summary>是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>对比完成后的差异报告。</summary>
    public A.DiffReport? Outcome { get; init; }

    public string Message { get; init; } = string.Empty;

    public static DiffResult Ok(A.DiffReport outcome) => new() { Success = true, Outcome = outcome, Message = "比对完成" };
    /// <summary>
    /// Outcome stays null here, so reading Outcome.anything after a failure throws.
    /// </summary>
    public static DiffResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>PDF/A 归档请求。</summary>
public sealed class ArchiveRequest
{
    public string InputPath { get; init; } = string.Empty;

    public string OutputPath { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to PdfA2b when the caller does not choose a conformance level.
    /// </summary>
    public PdfAConformance Conformance { get; init; } = PdfAConformance.PdfA2b;
}

/// <summary>文件归档结果。</summary>
public sealed class ArchiveResult
{
    public bool Success { get; init; }

    /// <summary>归档完成后的归档报告。</summary>
    public A.ArchiveReport? Outcome { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The Message is fixed, so any detail about the archive lives only in Outcome.
    /// </summary>
    public static ArchiveResult Ok(A.ArchiveReport outcome) => new() { Success = true, Outcome = outcome, Message = "归档完成" };
    public static ArchiveResult Fail(string message) => new() { Success = false, Message = message };
}
