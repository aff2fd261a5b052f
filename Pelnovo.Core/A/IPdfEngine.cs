using Pelnovo.Domain.Enums;
using Reporting.Models;

namespace A;

/// <summary>
/// PDF 引擎端口：PdfSharpEngine 实现，PDF 服务经它完成文件操作。
/// </summary>
public interface IPdfEngine
{
    /// <summary>页数。</summary>
    int GetPageCount(string path);

    /// <summary>合并；<paramref name="addBookmarks"/> 决定是否为每个来源文件加书签。</summary>
    void Merge(IReadOnlyList<string> inputPaths, string outputPath, bool addBookmarks = true);

    /// <summary>按页码范围拆分；返回输出文件路径。</summary>
    IReadOnlyList<string> Split(string inputPath, IReadOnlyList<PageRange> ranges, string outputFolder, string nameTemplate);

    /// <summary>压缩。</summary>
    void Compress(string inputPath, string outputPath, CompressionLevel level);

    /// <summary>读取文档信息。</summary>
    PdfMetadata ReadMetadata(string path);

    /// <summary>清除元数据。</summary>
    void CleanMetadata(string inputPath, string outputPath);

    /// <summary>逐页文本。</summary>
    IReadOnlyList<DocumentPage> ReadPages(string path);

    /// <summary>逐页扫描图像。</summary>
    IReadOnlyList<string> ExtractImages(string path);

    /// <summary>真脱敏。</summary>
    RedactionReport Redact(string inputPath, string outputPath, IReadOnlyList<string> keywords, bool clearMetadata);

    /// <summary>权限加密。</summary>
    void Encrypt(string inputPath, string outputPath, PdfSecurityOptions settings);

    /// <summary>PDF/A 归档。</summary>
    ArchiveReport CreateArchive(string inputPath, string outputPath, PdfAConformance conformance);
}
