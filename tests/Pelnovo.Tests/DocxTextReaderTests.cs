/*
 * Checks that the .docx text reader turns a hand-built document body into ordered lines and
 * rejects files it cannot read. Docx zips a single part into a temp file, P wraps text in a
 * one-run paragraph, and each test deletes its files afterwards.
 */
using System.IO.Compression;
using App.Updates;
using Pelnovo.Domain.Enums;
using Redaction.Patterns;

namespace Pelnovo.Tests;

public class DocxTextReaderTests
{
    private static string Docx(string? body)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // A null body writes the markup to word/styles.xml instead, giving a valid zip with no
        // document part. The writer is declared after the archive, so it is disposed first and
        // flushes the entry before the archive closes.
        using var writer = new StreamWriter(zip.CreateEntry(body is null ? "word/styles.xml" : "word/document.xml").Open());
        writer.Write($"""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>{body}</w:body></w:document>""");
        return path;
    }

    private static string P(string text) => $"<w:p><w:r><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

    [Fact]
    public void ExtractText_ReadsParagraphsBreaksAndTableRowsInOrder()
    {
        var path = Docx(
            "<w:p><w:r><w:t xml:space=\"preserve\">Hello </w:t></w:r><w:hyperlink><w:r><w:t>world</w:t></w:r></w:hyperlink>"
            + "<w:del><w:r><w:delText>gone</w:delText></w:r></w:del><w:r><w:br/><w:t xml:space=\"preserve\">  second</w:t><w:tab/></w:r></w:p>"
            + "<w:p/>"
            + $"<w:tbl><w:tr><w:tc>{P("a")}</w:tc><w:tc><w:p/></w:tc><w:tc>{P("c")}{P("d")}</w:tc></w:tr><w:tr><w:tc><w:p/></w:tc></w:tr></w:tbl>"
            + $"<w:sdt><w:sdtContent>{P("inside")}</w:sdtContent></w:sdt><w:sectPr/>");

        var content = DocxTextReader.ExtractText(path);
        File.Delete(path);

        Assert.Equal(DocumentKind.Docx, content.Kind);
        // Hyperlink text joins its run and deleted text is dropped. The break starts a new line
        // that keeps its leading spaces. Empty paragraphs and all-empty rows give no line. Cells
        // join with " | " and paragraphs within a cell with a space.
        Assert.Equal(["Hello world", "  second", "a |  | c d", "inside"], content.Lines);
    }

    [Fact]
    public void ExtractText_RefusesNonZipAndZipWithoutBody()
    {
        var text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        File.WriteAllText(text, "not a zip");

        var bodiless = Docx(null);

        Assert.Throws<DocumentReadException>(() => DocxTextReader.ExtractText(text));
        Assert.Throws<DocumentReadException>(() => DocxTextReader.ExtractText(bodiless));
        File.Delete(text);
        File.Delete(bodiless);
    }
}
