/*
 * Pulls the visible cell text out of a spreadsheet zip package. It loads the workbook part, the
 * workbook relationships and the shared-string table, then walks the sheets in workbook order and
 * finds each sheet's part through its relationship id. Each row with any non-empty cell becomes
 * one tab-joined line, and the lines are wrapped in a DocumentContent of kind Xlsx. Failures to
 * open the zip or parse a part become DocumentReadException, while a missing relationship or sheet
 * part just adds nothing.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Reporting.Models;
using Pelnovo.Domain.Enums;
using Redaction.Patterns;

namespace App.Updates;

/// <summary>
/// 从 .xlsx/.xlsm 读取单元格文字（工作簿本质是含 xl/workbook.xml 的 zip）。
/// 每个非空行成一行，单元格的显示文字（共享字符串、内联字符串、数字）以制表符相连，工作表按工作簿顺序。
/// 解析失败统一抛 DocumentReadException，与 DocxTextReader 一致。
/// </summary>
internal static class XlsxTextReader
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";

    internal static DocumentContent ExtractText(string filePath)
    {
        var name = Path.GetFileName(filePath);
        ZipArchive archive;
        try
        {
            // Any failure opening the archive, including a file that is not a zip, is rethrown as
            // DocumentReadException with the original exception kept as its cause.
            archive = ZipFile.OpenRead(filePath);
        }
        catch (Exception ex)
        {
            throw new DocumentReadException($"「{name}」不是有效的 .xlsx 文件（可能是改了后缀的旧版 .xls）。", ex);
        }

        using (archive)
        {
            var workbook = Load(archive, "xl/workbook.xml", name)
                ?? throw new DocumentReadException($"「{name}」里找不到工作簿部件，无法读取其中文字。");
            // Maps each relationship Id to its Target with leading slashes removed, so
            // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". If the rels part is
            // missing, the map is empty and every sheet is skipped.
            var targets = Load(archive, "xl/_rels/workbook.xml.rels", name)?.Root?.Elements(Rels + "Relationship")
                .ToDictionary(r => (string?)r.Attribute("Id") ?? "", r => ((string?)r.Attribute("Target") ?? "").TrimStart('/'))
                ?? [];
            // 共享字符串：每个 si 的全部 t（注音 rPh 里的不显示）。
            var shared = Load(archive, "xl/sharedStrings.xml", name)?.Root?.Elements(S + "si")
                .Select(Text).ToList() ?? [];

            var lines = new List<string>();
            foreach (var sheet in workbook.Root?.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
            {
                if (!targets.TryGetValue((string?)sheet.Attribute(R + "id") ?? "", out var target)) continue;
                // A relative target such as "worksheets/sheet1.xml" becomes
                // "xl/worksheets/sheet1.xml", while a target that already starts with xl/ is used
                // as it is.
                var path = target.StartsWith("xl/", StringComparison.Ordinal) ? target : "xl/" + target;
                foreach (var row in Load(archive, path, name)?.Root?.Element(S + "sheetData")?.Elements(S + "row") ?? [])
                {
                    // A cell of type s indexes the shared-string list, and an index that does not
                    // parse or lies beyond the list gives an empty string. A cell of type
                    // inlineStr reads its own text runs, and any other type yields the raw v value
                    // unformatted. Cells absent from the XML add no tab, so column positions are
                    // not kept.
                    var cells = row.Elements(S + "c").Select(cell => (string?)cell.Attribute("t") switch
                    {
                        "s" => int.TryParse(cell.Element(S + "v")?.Value, out var index) && index < shared.Count ? shared[index] : "",
                        "inlineStr" => cell.Element(S + "is") is { } inline ? Text(inline) : "",
                        _ => cell.Element(S + "v")?.Value ?? ""
                    }).ToList();
                    // A row whose cells are all empty adds no line.
                    if (cells.Any(c => c.Length > 0)) lines.Add(string.Join("\t", cells));
                }
            }
            return DocumentContent.Create(DocumentKind.Xlsx, lines);
        }
    }

    /// <summary>
    /// Joins every t element except those whose parent is an rPh phonetic run.
    /// </summary>
    private static string Text(XElement item) =>
        string.Concat(item.Descendants(S + "t").Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value));

    /// <summary>读取 zip 里的一个 XML 部件；部件不存在返回 null，结构损坏抛 DocumentReadException。</summary>
    private static XDocument? Load(ZipArchive archive, string part, string name)
    {
        var entry = archive.GetEntry(part);
        if (entry is null) return null;
        try
        {
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }
        catch (Exception ex)
        {
            throw new DocumentReadException($"「{name}」的工作簿结构损坏，无法解析。", ex);
        }
    }
}
