/*
 * Turns the body of a .docx into a list of plain text lines for comparison. ExtractText opens the
 * package, loads word/document.xml and hands the body element to CollectBody. CollectBody walks
 * the block-level children in order: paragraphs go through AddParagraph, tables through AddTable,
 * and a fixed set of wrapper elements is recursed into. Every failure to open or parse becomes a
 * DocumentReadException that names only the file.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using A;
using Reporting.Models;
using Pelnovo.Domain.Enums;
using Redaction.Patterns;

namespace App.Updates;

/// <summary>
/// 从 .docx 读取正文文本（.docx 本质是含 word/document.xml 的 zip）。
/// 只提取可见文字。
/// 解析失败统一抛 DocumentReadException，让调用方收到可操作的提示，而不是一串乱码。
/// </summary>
internal static class DocxTextReader
{
    /// <summary>
    /// The WordprocessingML main namespace. Every element lookup below is qualified with it, so
    /// elements in other namespaces are ignored.
    /// </summary>
    private static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    internal static DocumentContent ExtractText(string filePath)
    {
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(filePath);
        }
        catch (Exception ex)
        {
            throw new DocumentReadException(
                $"「{Path.GetFileName(filePath)}」不是有效的 .docx 文件（可能是改了后缀的旧版 .doc）。", ex);
        }

        // Disposes the archive on every exit path, including the exceptions thrown inside the
        // block.
        using (archive)
        {
            var entry = archive.GetEntry("word/document.xml")
                ?? throw new DocumentReadException(
                    $"「{Path.GetFileName(filePath)}」里找不到正文部件，无法读取其中文字。");

            XDocument xml;
            try
            {
                using var stream = entry.Open();
                xml = XDocument.Load(stream);
            }
            catch (Exception ex)
            {
                throw new DocumentReadException(
                    $"「{Path.GetFileName(filePath)}」的正文结构损坏，无法解析。", ex);
            }

            // A missing root or a missing body element is treated as a broken document, not an
            // empty one.
            var body = xml.Root?.Element(W + "body");
            if (body is null)
            {
                throw new DocumentReadException(
                    $"「{Path.GetFileName(filePath)}」缺少正文结构，无法比对。");
            }

            var lines = new List<string>();
            CollectBody(body, lines);
            return DocumentContent.Create(DocumentKind.Docx, lines);
        }
    }

    /// <summary>
    /// 按文档顺序收集正文。表格单元格会按行合成一行——差异审计要的是
    /// 「这一行和那一行哪里不一样」，把单元格各自切碎反而让对齐错位。
    /// 修订痕迹里的删除文字是 w:delText，不会被收进来。
    /// </summary>
    private static void CollectBody(XElement parent, List<string> lines)
    {
        foreach (var node in parent.Elements())
        {
            if (node.Name == W + "p")
            {
                AddParagraph(node, lines);
            }
            else if (node.Name == W + "tbl")
            {
                AddTable(node, lines);
            }
            else if (node.Name == W + "sdt" || node.Name == W + "sdtContent"
                || node.Name == W + "customXml" || node.Name == W + "ins"
                || node.Name == W + "smartTag")
            {
                // Wrappers are transparent: their children are walked as if they sat directly in
                // the parent. Any other element, such as section properties or a block-level
                // deletion, is skipped.
                CollectBody(node, lines);
            }
        }
    }

    private static void AddParagraph(XElement paragraph, List<string> lines)
    {
        var sb = new StringBuilder();
        // Uses Descendants rather than Elements, so runs nested inside hyperlinks, fields or
        // insertions still count. Runs inside deletions add nothing because their text sits in
        // delText, which is not matched.
        foreach (var run in paragraph.Descendants(W + "r"))
        {
            foreach (var child in run.Elements())
            {
                if (child.Name == W + "t")
                {
                    sb.Append(child.Value);
                }
                else if (child.Name == W + "tab")
                {
                    sb.Append('\t');
                }
                else if (child.Name == W + "br" || child.Name == W + "cr")
                {
                    // Breaks become newlines so that AppendNormalized later splits one paragraph
                    // into several lines.
                    sb.Append('\n');
                }
                else if (child.Name == W + "noBreakHyphen")
                {
                    sb.Append('-');
                }
            }
        }
        AppendNormalized(sb.ToString(), lines);
    }

    private static void AddTable(XElement table, List<string> lines)
    {
        foreach (var row in table.Elements(W + "tr"))
        {
            var cells = new List<string>();
            foreach (var cell in row.Elements(W + "tc"))
            {
                var buffer = new List<string>();
                // Each cell reuses CollectBody, so the paragraphs and nested tables inside it are
                // flattened and then joined with spaces, with empty pieces dropped.
                CollectBody(cell, buffer);
                cells.Add(string.Join(" ", buffer.Where(l => l.Length > 0)));
            }
            if (cells.Any(c => c.Length > 0))
            {
                // Empty cells are kept as blanks so column positions hold: cells "A", "" and "B"
                // give "A |  | B". A row whose cells are all empty is dropped.
                lines.Add(string.Join(" | ", cells));
            }
        }
    }

    private static void AppendNormalized(string text, List<string> lines)
    {
        foreach (var raw in text.Split('\n'))
        {
            // Only trailing spaces, tabs and carriage returns are removed, so leading indentation
            // stays. Blank results are skipped, so an empty paragraph adds no line.
            var normalized = raw.TrimEnd('\r', ' ', '\t');
            if (normalized.Length == 0)
            {
                continue;
            }
            lines.Add(normalized);
        }
    }
}
