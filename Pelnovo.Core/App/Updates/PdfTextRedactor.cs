/*
 * Redacts keywords in place. Each page is parsed into text runs and searched for case-insensitive
 * matches. The glyphs a match covers are flagged, and their byte ranges are recorded per content
 * stream owner and per string token. After every page is parsed, each affected stream is rewritten
 * once with those bytes cut out of its string operands. Filled rectangles are then drawn over the
 * hits, and metadata is cleared if asked. The document is saved and reopened to check that its
 * page count is unchanged. Collecting ranges from all pages before rewriting lets a stream shared
 * by several pages be cut using offsets from its unmodified bytes.
 */
using A;
using Reporting.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;

namespace App.Updates;

/// <summary>
/// 文本脱敏：在原文上找到关键词，把字形从内容流中移除，再把落点处涂成黑块。
///
/// 与"转成图片再涂黑"相比，这种做法 (1) 文件究竟被处理了多少是确定的，不会随版面而变；
/// (2) 矢量图、表格线、印章和签名都原样保留，而这些正是隐私关键信息最常出现的地方；
/// (3) 不相邻未命中的部分字符之间仍能选中、复制和检索，只有命中片段本身失去文本。
/// 删除字形而不是放一条不透明矩形，可以避免读取器把下方文字重新揭示出来。
/// </summary>
internal static class PdfTextRedactor
{
    private static readonly XColor BLACK = XColor.FromArgb(15, 27, 45);

    /// <summary>
    /// Compares by identity, so two stream dictionaries with equal contents stay separate keys;
    /// RuntimeHelpers.GetHashCode ignores any overridden hash.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<PdfDictionary>
    {
        public static ReferenceEqualityComparer Instance { get; } = new ReferenceEqualityComparer();

        public bool Equals(PdfDictionary? x, PdfDictionary? y) => ReferenceEquals(x, y);

        public int GetHashCode(PdfDictionary obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    public static RedactionReport Redact(string inputPath, string outputPath, IReadOnlyList<string> keywords, bool clearMetadata)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath)) throw new PdfProcessingException("找不到要脱敏的文件：" + inputPath);
        if (string.IsNullOrWhiteSpace(outputPath)) throw new PdfProcessingException("没有指定脱敏结果的输出位置。");

        // Keywords are trimmed, empty ones are dropped, and case-only duplicates are merged: ["
        // Alice ", "alice", ""] becomes ["Alice"].
        var terms = (keywords ?? Array.Empty<string>())
            .Select(keyword => keyword?.Trim() ?? string.Empty)
            .Where(keyword => keyword.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (terms.Count == 0) throw new PdfProcessingException("没有可用的遮盖关键字。");

        // Registered before the document is opened, since its text may use legacy code pages.
        PdfSharpSetup.RegisterCodePages();
        PdfFileHelper.EnsureDirectory(outputPath);

        using var document = PdfTextExtractor.OpenDocument(inputPath, PdfDocumentOpenMode.Modify);
        var extractor = new PdfTextExtractor();
        // Character positions are relative to a token, so removal must carry the source too
        var removals = new Dictionary<PdfDictionary, Dictionary<int, List<(int Start, int Length)>>>(ReferenceEqualityComparer.Instance);
        var drawn = new List<(PdfPage Page, PageText Info, List<TextRun> Runs)>();
        var hitKeywords = new List<string>();
        int hits = 0;

        for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
        {
            var page = document.Pages[pageIndex];
            var info = extractor.ParsePage(page, pageIndex + 1);
            var hitRuns = new List<TextRun>();

            foreach (var run in info.Runs)
            {
                int runHits = 0;
                // Every term is searched in the whole run. Hits count matches, not glyphs, so two
                // overlapping terms can both count while their glyphs are recorded once.
                foreach (var key in terms)
                {
                    foreach (var (start, length) in FindMatches(run, key))
                    {
                        MarkRemoved(run, start, length, removals);
                        runHits++;
                        // Keeps each keyword once, case-insensitively, in order of first hit.
                        if (!hitKeywords.Contains(key, StringComparer.OrdinalIgnoreCase)) hitKeywords.Add(key);
                    }
                }

                if (runHits > 0)
                {
                    hits += runHits;
                    hitRuns.Add(run);
                }
            }

            if (hitRuns.Count > 0)
            {
                drawn.Add((page, info, hitRuns));
            }
        }

        // Cuts the text bytes first; the rectangles are then appended to each page as drawing.
        RewriteStreams(removals);
        DrawMarks(drawn);

        if (clearMetadata) PdfMetadataCleaner.ClearMetadata(document);

        // PDFsharp refuses every access to a saved document, PageCount included.
        int pageCount = document.PageCount;
        try
        {
            document.Save(outputPath);
        }
        catch (Exception exception)
        {
            throw new PdfProcessingException("保存脱敏结果失败：" + exception.Message, exception);
        }

        // Normalized only when metadata was cleared; otherwise the saved Producer is left as
        // written.
        if (clearMetadata) PdfProducerNormalizer.Normalize(outputPath);
        // Throws when the saved file cannot be reopened or has a different page count; the report
        // is returned only after this check.
        VerifyOutput(outputPath, pageCount);

        return new RedactionReport
        {
            PageCount = pageCount,
            HitCount = hits,
            HitKeywords = hitKeywords,
            MetadataCleared = clearMetadata,
            OutputPath = outputPath
        };
    }

    /// <summary>
    /// Finds non-overlapping, case-insensitive matches from left to right: "aaaa" with "aa" gives
    /// (0,2) and (2,2).
    /// </summary>
    private static IEnumerable<(int Start, int Length)> FindMatches(TextRun run, string keyword)
    {
        string text = run.Text;
        if (text.Length == 0 || keyword.Length == 0) yield break;

        for (int start = 0; start <= text.Length - keyword.Length;)
        {
            int index = text.IndexOf(keyword, start, StringComparison.OrdinalIgnoreCase);
            if (index < 0) yield break;

            yield return (index, keyword.Length);
            start = index + keyword.Length;
        }
    }

    /// <summary>
    /// Walks the glyphs and sums their character lengths to find each glyph's span. Glyphs "A",
    /// "BC", "D" span 0..1, 1..3 and 3..4, so a match at 2 of length 2 flags "BC" and "D". A
    /// flagged glyph whose source has no owner yields no byte edit. Each recorded range is the
    /// glyph's byte offset and length inside its string token, filed under that token's start
    /// offset.
    /// </summary>
    private static void MarkRemoved(TextRun run, int start, int length, Dictionary<PdfDictionary, Dictionary<int, List<(int Start, int Length)>>> removals)
    {
        int end = start + length;
        int offset = 0;
        foreach (var glyph in run.Glyphs)
        {
            int glyphStart = offset;
            offset += glyph.Chars.Length;
            // Already flagged glyphs are skipped, so overlapping matches never record the same
            // bytes twice.
            if (offset <= start || glyphStart >= end || glyph.Removed) continue;

            glyph.Removed = true;
            var owner = glyph.Source.Owner;
            if (owner == null) continue;

            if (!removals.TryGetValue(owner, out var byOperation))
            {
                byOperation = new Dictionary<int, List<(int Start, int Length)>>();
                removals[owner] = byOperation;
            }

            if (!byOperation.TryGetValue(glyph.Token.Start, out var list))
            {
                list = new List<(int Start, int Length)>();
                byOperation[glyph.Token.Start] = list;
            }
            list.Add((glyph.ByteOffset, glyph.ByteLength));
        }
    }

    /// <summary>
    /// Each stream's unfiltered bytes are tokenized again, and removals are matched to string
    /// tokens by start offset. This works only if the lexer gives the same offsets it gave while
    /// the page was parsed; a recorded offset with no string token there is skipped. A stream whose
    /// bytes cannot be read is left unchanged.
    /// </summary>
    private static void RewriteStreams(Dictionary<PdfDictionary, Dictionary<int, List<(int Start, int Length)>>> removals)
    {
        foreach (var (owner, operations) in removals)
        {
            if (owner.Stream == null) continue;

            byte[] original;
            try
            {
                original = owner.Stream.UnfilteredValue;
            }
            catch
            {
                continue;
            }

            // Map each show operation back to its string operand, then drop the byte ranges
            // of the removed glyphs. The neighbouring valid glyphs and every non-text
            // operator remain untouched.
            var stringOperands = new Dictionary<int, PdfToken>();
            foreach (var token in PdfLexer.Tokenize(original))
                if (token.IsString) stringOperands[token.Start] = token;

            var edits = new List<(int Start, int End, byte[] Replacement)>();
            foreach (var (operation, ranges) in operations)
            {
                if (!stringOperands.TryGetValue(operation, out var operand)) continue;
                var replaced = RemoveRanges(operand.Bytes, ranges);
                // The shortened operand is written as an angle-bracket hex string over the
                // original token's full span, delimiters included.
                edits.Add((operand.Start, operand.End, PdfFileHelper.ToAngleHexBytes(replaced)));
            }

            if (edits.Count == 0) continue;

            var data = ApplyEdits(original, edits);
            // The new bytes are unfiltered, so /Filter is dropped and /Length is set to match.
            owner.Elements.Remove("/Filter");
            owner.Elements.SetInteger("/Length", data.Length);
            owner.Stream.Value = data;
        }
    }

    /// <summary>
    /// Uses a mask, so overlapping ranges are harmless and positions outside the array are ignored.
    /// With 5 bytes and ranges (1,2) and (2,2), only bytes 0 and 4 remain.
    /// </summary>
    private static byte[] RemoveRanges(byte[] source, List<(int Start, int Length)> ranges)
    {
        var removed = new bool[source.Length];
        foreach (var (start, length) in ranges)
        {
            for (int i = start; i < start + length && i < source.Length; i++)
                if (i >= 0) removed[i] = true;
        }

        var result = new List<byte>(source.Length);
        for (int i = 0; i < source.Length; i++)
            if (!removed[i]) result.Add(source[i]);
        return result.ToArray();
    }

    /// <summary>
    /// Edits with invalid bounds are skipped. With 100 bytes, replacing 50..60 by 4 bytes gives 94;
    /// replacing 10..20 by 6 bytes then gives 90.
    /// </summary>
    private static byte[] ApplyEdits(byte[] source, List<(int Start, int End, byte[] Replacement)> edits)
    {
        // Descending by position, so a rewrite never shifts a range still to be applied
        // (content stream ranges always describe the unrewritten original)
        foreach (var edit in edits.OrderByDescending(edit => edit.Start).ToList())
        {
            int start = edit.Start;
            int end = edit.End;
            var replacement = edit.Replacement;
            if (start < 0 || end > source.Length || start > end) continue;

            var updated = new byte[source.Length - (end - start) + replacement.Length];
            Array.Copy(source, 0, updated, 0, start);
            Array.Copy(replacement, 0, updated, start, replacement.Length);
            Array.Copy(source, end, updated, start + replacement.Length, source.Length - end);
            source = updated;
        }

        return source;
    }

    private static void DrawMarks(List<(PdfPage Page, PageText Info, List<TextRun> Runs)> pages)
    {
        foreach (var (page, info, runs) in pages)
        {
            try
            {
                // Append mode draws over the existing page content, so the rectangles sit on top
                // of the page.
                using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                var brush = new XSolidBrush(BLACK);
                foreach (var run in runs)
                {
                    DrawMark(graphics, brush, page, info, run);
                }
            }
            catch
            {
                // Erasing the text is the security property; a drawing failure must not undo it
            }
        }
    }

    /// <summary>
    /// Coordinates come from the MediaBox, in the page's unrotated space. A reliable run gets a
    /// band from 0.3 to 1.1 font sizes around its baseline: size 10 at Y 700 spans 697 to 711.
    /// </summary>
    private static void DrawMark(XGraphics graphics, XBrush brush, PdfPage page, PageText info, TextRun run)
    {
        var box = page.MediaBox;
        double originX = box.X1;
        double originY = box.Y1;
        double width = box.Width;
        double height = box.Height;

        // The mark runs from where the keyword starts to near the right edge of the page,
        // rather than covering only the measured run.
        const double RightMargin = 18;

        double startX, minY, endX, maxY;
        // An unknown or non-finite position covers the whole MediaBox.
        if (!run.PositionReliable || double.IsNaN(run.X) || double.IsNaN(run.Y) || double.IsInfinity(run.X) || double.IsInfinity(run.Y))
        {
            // Never leave a hit unmarked, even if its position could not be determined
            startX = originX;
            minY = originY;
            endX = originX + width;
            maxY = originY + height;
        }
        else
        {
            // A missing or non-positive font size falls back to 12.
            double fontSize = run.FontSize > 0 ? run.FontSize : 12;
            // The band starts at the X of the run's first flagged glyph, never left of the
            // MediaBox.
            startX = Math.Max(run.Glyphs.First(glyph => glyph.Removed).X, originX);
            // Keeps the width non-negative when the hit starts inside the right 18-point margin.
            endX = Math.Max(originX + width - RightMargin, startX);
            minY = run.Y - fontSize * 0.3;
            maxY = run.Y + fontSize * 1.1;
        }

        // Project two opposite corners through the page rotation
        var (Ax, Ay) = PdfMatrix.RotatePoint(startX - originX, minY - originY, width, height, info.Rotate);
        var (Bx, By) = PdfMatrix.RotatePoint(endX - originX, maxY - originY, width, height, info.Rotate);
        double x = Math.Min(Ax, Bx);
        double y = Math.Min(Ay, By);
        double w = Math.Abs(Bx - Ax);
        double h = Math.Abs(By - Ay);
        // Both sides are at least 1 point, so a degenerate box still draws a visible mark.
        if (w < 1) w = 1;
        if (h < 1) h = 1;
        graphics.DrawRectangle(brush, x, y, w, h);
    }

    /// <summary>
    /// Reopens in Import mode. A PdfProcessingException passes through unchanged, and any other
    /// failure is wrapped in one.
    /// </summary>
    private static void VerifyOutput(string path, int expectedPages)
    {
        try
        {
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            if (doc.PageCount != expectedPages) throw new PdfProcessingException("脱敏结果页数与原文不一致，已终止以防产生损坏文件。");
        }
        catch (PdfProcessingException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new PdfProcessingException("脱敏结果无法重新打开：" + exception.Message, exception);
        }
    }
}
