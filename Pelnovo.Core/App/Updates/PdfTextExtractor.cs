/*
 * Interprets each page's content streams operator by operator, tracking the graphics state (CTM,
 * font, spacing) and the text matrices. It turns every string operand into glyphs with a page
 * position. ParsePage resets the per-page state and runs each stream; Form XObjects recurse
 * through Run with saved and restored state. Glyphs whose positions follow on from each other are
 * joined into TextRuns, and ReadPages groups those runs into lines of text. FontInfo objects are
 * cached per font dictionary on the instance, so one extractor reused across pages parses each
 * font once.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;
using Reporting.Models;

namespace App.Updates;

/// <summary>
/// Reads the text layer of a PDF by interpreting its content streams: text state and CTM
/// operators, Form XObjects, ToUnicode CMaps, simple encodings with /Differences, Type0 fonts and
/// the predefined CJK CMaps. Every glyph keeps the string token and byte span it came from, so
/// that the redactor can cut it out of the stream.
/// </summary>
internal sealed class PdfTextExtractor
{
    /// <summary>
    /// Stands in when Tf names no font or names a font missing from the resources. It has no
    /// dictionary, so it uses WinAnsi bytes and a width of 0.5 em for every code.
    /// </summary>
    private static readonly FontInfo DefaultFont;

    /// <summary>
    /// Keyed by object identity, so the same font dictionary shared across pages or forms maps to
    /// one FontInfo.
    /// </summary>
    private readonly Dictionary<PdfDictionary, FontInfo> fonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Holds the forms currently being run, so a form that draws itself is skipped instead of
    /// recursing.
    /// </summary>
    private readonly HashSet<PdfDictionary> activeForms = new(ReferenceEqualityComparer.Instance);
    private readonly Stack<State> stack = new();
    /// <summary>
    /// Operands collected since the last operator. They are cleared after each operator, so [^1] is
    /// always that operator's last operand.
    /// </summary>
    private readonly List<PdfToken> ops = [];
    private List<TextRun> runs = [];
    private TextRun? current;
    private State gs = new();
    /// <summary>
    /// tm advances with every glyph. tlm marks the start of the current line and is what Td, TD and
    /// T* move from.
    /// </summary>
    private double[] tm = PdfMatrix.Identity, tlm = PdfMatrix.Identity;

    static PdfTextExtractor()
    {
        // WinAnsi, MacRoman and the CJK code pages all need the code page provider.
        PdfSharpSetup.RegisterCodePages();
        // Created only after the code pages are registered, because building any FontInfo asks for
        // the 1252 or 10000 encoding.
        DefaultFont = new FontInfo(null);
    }

    /// <summary>
    /// Opens a PDF from a copy of its bytes, so the file stays unlocked and the output may
    /// overwrite it. An unreadable or encrypted file becomes a DocumentReadException.
    /// </summary>
    public static PdfDocument OpenDocument(string path, PdfDocumentOpenMode mode)
    {
        PdfSharpSetup.RegisterCodePages();
        try
        {
            // The whole file is read into memory, so no file handle stays open while the document
            // is in use.
            return PdfReader.Open(new MemoryStream(File.ReadAllBytes(path)), mode);
        }
        catch (Exception exception)
        {
            throw new DocumentReadException("无法读取 PDF（文件可能已加密或损坏）：" + exception.Message, exception);
        }
    }

    /// <summary>
    /// One DocumentPage per page: runs grouped into lines by baseline, top to bottom, left to
    /// right. A page that cannot be interpreted reads as empty.
    /// </summary>
    public static IReadOnlyList<DocumentPage> ReadPages(string path)
    {
        using var document = OpenDocument(path, PdfDocumentOpenMode.Import);
        var extractor = new PdfTextExtractor();
        var pages = new List<DocumentPage>();
        for (int i = 0; i < document.PageCount; i++)
        {
            IReadOnlyList<TextRun> pageRuns;
            try
            {
                // A page that throws anywhere in interpretation is read as having no runs, and the
                // remaining pages still get read.
                pageRuns = extractor.ParsePage(document.Pages[i], i + 1).Runs;
            }
            catch
            {
                pageRuns = [];
            }
            var lines = Lines(pageRuns);
            pages.Add(new DocumentPage { PageNumber = i + 1, Text = string.Join('\n', lines), Lines = lines });
        }
        return pages;
    }

    /// <summary>
    /// Writes each page's scan image into a new temporary folder and returns the files in page
    /// order; a page without a usable image is left out.
    /// </summary>
    public static IReadOnlyList<string> ExtractImages(string path)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Pelnovo", "images", Guid.NewGuid().ToString("N"));
        // Passing int.MaxValue extracts every page.
        return PdfImageExtractor.ExtractPageImages(path, folder, int.MaxValue).Where(page => page.ImagePath != null).Select(page => page.ImagePath!).ToList();
    }

    /// <summary>Maps any angle onto 0, 90, 180 or 270 (the nearest quarter turn).</summary>
    public static int NormalizeRotation(int rotation) => ((rotation % 360 + 360) % 360 + 45) / 90 % 4 * 90;

    /// <summary>
    /// Interprets the page's content streams, one ContentSource per stream, in order.
    /// </summary>
    public PageText ParsePage(PdfPage page, int pageNumber)
    {
        // Everything per page is reset here, because the extractor instance is reused from page to
        // page; only the font cache is kept.
        runs = [];
        current = null;
        gs = new State();
        stack.Clear();
        ops.Clear();
        tm = tlm = PdfMatrix.Identity;
        var resources = page.Elements.GetDictionary("/Resources");
        var contents = Deref(page.Elements["/Contents"]);
        // /Contents may be a single stream or an array of streams. The graphics state carries
        // across the streams of an array.
        IEnumerable<PdfItem> streams = contents switch { PdfArray array => array.Elements, null => [], _ => [contents] };
        foreach (var item in streams)
            if (ContentSource.Create(Deref(item) as PdfDictionary, resources, null) is { } source) Run(source, 0);
        return new PageText { PageNumber = pageNumber, Rotate = NormalizeRotation(page.Rotate), Runs = runs };
    }

    private void Run(ContentSource source, int depth)
    {
        foreach (var token in source.Tokens)
        {
            // Anything that is not an operator is an operand for the next operator.
            if (token.Kind != PdfTokenKind.Operator)
            {
                // Inline image data is no operand.
                if (token.Kind != PdfTokenKind.InlineImageData) ops.Add(token);
                continue;
            }
            switch (token.Text)
            {
                case "q": stack.Push(gs.Copy()); break;
                // A Q without a matching q leaves the state unchanged.
                case "Q": if (stack.Count > 0) gs = stack.Pop(); break;
                // The new matrix is applied before the existing CTM, so it is expressed in the
                // current user space.
                case "cm": gs.Ctm = PdfMatrix.Multiply(OperandMatrix(), gs.Ctm); break;
                case "BT": tm = tlm = PdfMatrix.Identity; break;
                case "Tf":
                    // Tf takes the font name then the size, so the name is second from the end.
                    gs.Font = ops.Count >= 2 ? Font(source.Resources, ops[^2].Text) : DefaultFont;
                    gs.Size = NumberOperand(1);
                    break;
                case "Tc": gs.Tc = NumberOperand(1); break;
                case "Tw": gs.Tw = NumberOperand(1); break;
                case "Tz": gs.Th = NumberOperand(1) / 100; break;
                case "TL": gs.TL = NumberOperand(1); break;
                case "Ts": gs.Ts = NumberOperand(1); break;
                // TD sets the leading to minus its y offset: 0 −14 TD makes a later T* move down
                // 14 units.
                case "TD": gs.TL = -NumberOperand(1); tm = tlm = PdfMatrix.Multiply(PdfMatrix.Translation(NumberOperand(2), NumberOperand(1)), tlm); break;
                case "Td": tm = tlm = PdfMatrix.Multiply(PdfMatrix.Translation(NumberOperand(2), NumberOperand(1)), tlm); break;
                case "Tm": tm = tlm = OperandMatrix(); break;
                case "T*": NextLine(); break;
                case "Tj": ShowLast(source); break;
                case "'": NextLine(); ShowLast(source); break;
                // The " operator takes word spacing, character spacing and then the string, so
                // these read the third and second operands from the end.
                case "\"": gs.Tw = NumberOperand(3); gs.Tc = NumberOperand(2); NextLine(); ShowLast(source); break;
                case "TJ":
                    foreach (var element in ops)
                    {
                        // A number n shifts the next glyph left by n / 1000 em, scaled
                        // horizontally. For example, −250 at size 12 with 100% scaling moves right
                        // by 3 units.
                        if (element.IsString) Show(source, element);
                        else if (element.Kind == PdfTokenKind.Number) tm = PdfMatrix.Multiply(PdfMatrix.Translation(-element.ParseNumber() / 1000 * gs.Size * gs.Th, 0), tm);
                    }
                    break;
                // Operators not listed fall through, but their operands are still discarded below.
                case "Do": Form(source, depth); break;
            }
            ops.Clear();
        }
    }

    /// <summary>
    /// back counts from the end: 1 is the last operand. A missing operand reads as 0.
    /// </summary>
    private double NumberOperand(int back) => ops.Count >= back ? ops[^back].ParseNumber() : 0;

    /// <summary>
    /// Takes the last six operands in order as a b c d e f.
    /// </summary>
    private double[] OperandMatrix() => PdfMatrix.FromElements(NumberOperand(6), NumberOperand(5), NumberOperand(4), NumberOperand(3), NumberOperand(2), NumberOperand(1));

    private void NextLine() => tm = tlm = PdfMatrix.Multiply(PdfMatrix.Translation(0, -gs.TL), tlm);

    private void ShowLast(ContentSource source)
    {
        if (ops.Count > 0 && ops[^1].IsString) Show(source, ops[^1]);
    }

    /// <summary>
    /// Turns one string operand into glyphs and advances the text matrix. A glyph that starts
    /// where the previous one ended continues the current run, whatever operation showed it.
    /// </summary>
    private void Show(ContentSource source, PdfToken text)
    {
        var font = gs.Font ?? DefaultFont;
        foreach (var (code, offset, length) in font.Codes(text.Bytes))
        {
            var matrix = PdfMatrix.Multiply(tm, gs.Ctm);
            var (x, y) = PdfMatrix.Transform(matrix, 0, gs.Ts);
            // The rendered size is the font size scaled by the length of the matrix's second row:
            // size 10 under a matrix scaled by 2 gives 20.
            double size = gs.Size * Math.Sqrt(matrix[2] * matrix[2] + matrix[3] * matrix[3]);
            // Word spacing applies only to a one-byte code 32. For a 500-unit glyph at size 12
            // with no spacing, the advance is 0.5 × 12 = 6.
            double advance = (font.Width(code) * gs.Size + gs.Tc + (length == 1 && code == 32 ? gs.Tw : 0)) * gs.Th;
            tm = PdfMatrix.Multiply(PdfMatrix.Translation(advance, 0), tm);

            // A new run starts when the glyph lies farther from the previous run's end than 0.3 ×
            // size. The distance is x plus y, so at size 10 a gap of more than 3 units breaks the
            // run.
            if (current == null || Math.Abs(x - current.EndX) + Math.Abs(y - current.EndY) > Math.Max(size, 1) * 0.3)
            {
                // Zero size or a non-finite coordinate marks the run's position as not reliable.
                current = new TextRun { X = x, Y = y, FontSize = size, PositionReliable = size > 0 && double.IsFinite(x) && double.IsFinite(y) };
                runs.Add(current);
            }
            // The token and byte span are kept with each glyph, so the bytes can be located inside
            // their stream again.
            current.Glyphs.Add(new TextGlyph { Chars = font.Text(text.Bytes, offset, length, code), Source = source, Token = text, ByteOffset = offset, ByteLength = length, X = x });
            (current.EndX, current.EndY) = PdfMatrix.Transform(PdfMatrix.Multiply(tm, gs.Ctm), 0, gs.Ts);
        }
    }

    /// <summary>
    /// Runs a Form XObject with its own resources (else the parent's) and /Matrix × CTM; a form
    /// that is already being run, or one nested too deep, is skipped.
    /// </summary>
    private void Form(ContentSource source, int depth)
    {
        // Do's only operand is the XObject name; without one there is nothing to look up.
        var xobject = ops.Count > 0 ? source.Resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary("/" + ops[^1].Text) : null;
        // Add returning false means this form is already running further up the call chain. Depth
        // 16 bounds chains of distinct forms.
        if (xobject == null || xobject.Elements.GetName("/Subtype") != "/Form" || depth >= 16 || !activeForms.Add(xobject)) return;

        var matrix = xobject.Elements.GetArray("/Matrix") is { Elements.Count: 6 } m
            ? Enumerable.Range(0, 6).Select(i => Number(m.Elements[i])).ToArray()
            : PdfMatrix.Identity;
        // The form's own /Resources take priority; otherwise it inherits the resources of the
        // stream that drew it.
        var form = ContentSource.Create(xobject, xobject.Elements.GetDictionary("/Resources") ?? source.Resources, PdfMatrix.Multiply(matrix, gs.Ctm));
        if (form != null)
        {
            // The stack depth is recorded so that q operators left unbalanced inside the form are
            // popped again. The caller's state and text matrices come back untouched afterwards.
            var saved = (gs, tm, tlm, stack.Count);
            gs = gs.Copy();
            gs.Ctm = form.Matrix;
            // Clears the Do operand so that the name does not reach the form's first operator.
            ops.Clear();
            Run(form, depth + 1);
            while (stack.Count > saved.Count) stack.Pop();
            (gs, tm, tlm, _) = saved;
        }
        // Removed afterwards, so the same form can still be drawn again later; only recursion into
        // itself is blocked.
        activeForms.Remove(xobject);
    }

    private FontInfo Font(PdfDictionary? resources, string name)
    {
        var dictionary = resources?.Elements.GetDictionary("/Font")?.Elements.GetDictionary("/" + name);
        if (dictionary == null) return DefaultFont;
        if (!fonts.TryGetValue(dictionary, out var font)) fonts[dictionary] = font = new FontInfo(dictionary);
        return font;
    }

    private static List<string> Lines(IReadOnlyList<TextRun> pageRuns)
    {
        var lines = new List<(double Y, double Size, List<TextRun> Runs)>();
        // Blank runs are dropped before grouping, so they never start a line of their own.
        foreach (var run in pageRuns.Where(run => run.Text.Trim().Length > 0))
        {
            // A run joins the first line whose baseline is within half the smaller font size (at
            // least 1). For sizes 10 and 12 that tolerance is 5. A line keeps the baseline of the
            // run that opened it.
            int index = lines.FindIndex(line => Math.Abs(line.Y - run.Y) < Math.Max(Math.Min(line.Size, run.FontSize), 1) * 0.5);
            if (index < 0) lines.Add((run.Y, run.FontSize, [run]));
            else lines[index].Runs.Add(run);
        }
        // PDF y grows upward, so sorting by descending y gives top-to-bottom order.
        return lines.OrderByDescending(line => line.Y).Select(line =>
        {
            var text = new StringBuilder();
            TextRun? previous = null;
            foreach (var run in line.Runs.OrderBy(run => run.X))
            {
                // A visible gap between runs reads as a space.
                if (previous != null && run.X - previous.EndX > run.FontSize * 0.15 && !char.IsWhiteSpace(text[^1]) && !char.IsWhiteSpace(run.Text[0])) text.Append(' ');
                text.Append(run.Text);
                previous = run;
            }
            // A gap counts as visible when it is wider than 0.15 × size: at size 10 a gap of 2
            // units becomes a space, while 1 unit does not.
            return text.ToString().Trim();
        }).ToList();
    }

    private static PdfItem? Deref(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Anything that does not parse as a number, including null, reads as 0.
    /// </summary>
    private static double Number(PdfItem? item) =>
        double.TryParse(Deref(item)?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>Graphics state: CTM and text state, saved by q and restored by Q.</summary>
    private sealed class State
    {
        public double[] Ctm = PdfMatrix.Identity;
        public FontInfo? Font;
        public double Size, Tc, Tw, Th = 1, TL, Ts;

        /// <summary>
        /// The copy is shallow. The shown code always replaces Ctm with a newly computed array
        /// rather than writing into it.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }

    /// <summary>
    /// How a font's string bytes split into codes, what text each code stands for, and its width.
    /// </summary>
    private sealed class FontInfo
    {
        /// <summary>
        /// Glyph names for codes 32 onward in order; a name's index plus 32 gives its character.
        /// </summary>
        private const string AsciiNames = "space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash zero one two three four five six seven eight nine colon semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright asciitilde";
        /// <summary>
        /// Alternating glyph names and the characters they stand for.
        /// </summary>
        private const string OtherNames = "quoteright ’ quoteleft ‘ quotedblleft “ quotedblright ” quotesinglbase ‚ quotedblbase „ bullet • endash – emdash — ellipsis … fi fi fl fl Euro € germandbls ß ae æ AE Æ oslash ø Oslash Ø degree ° copyright © registered ® trademark ™ section § paragraph ¶ dagger † periodcentered · guillemotleft « guillemotright » minus −";
        /// <summary>
        /// Alternating accent names and combining marks, used for names such as eacute.
        /// </summary>
        private const string Accents = "acute \u0301 grave \u0300 circumflex \u0302 dieresis \u0308 tilde \u0303 ring \u030A cedilla \u0327 caron \u030C";
        private static readonly string[] Ascii = AsciiNames.Split(' ');
        private static readonly Dictionary<string, string> Other = Pairs(OtherNames), Accent = Pairs(Accents);

        private readonly Dictionary<int, string> toUnicode = [];
        private readonly Dictionary<int, double> widths = [];
        /// <summary>
        /// Codespace ranges from an embedded encoding CMap, as (byte length, low, high).
        /// </summary>
        private readonly List<(int Length, int Low, int High)> spaces = [];
        /// <summary>
        /// A 256-entry byte-to-text table, set only for fonts that are not Type0.
        /// </summary>
        private readonly string[]? simple;
        /// <summary>
        /// Decodes multi-byte strings of Type0 fonts using a predefined CMap when there is no
        /// ToUnicode entry for a code.
        /// </summary>
        private readonly Encoding? multiByte;
        private readonly bool composite;
        private readonly double defaultWidth = 500, scale = 0.001;

        public FontInfo(PdfDictionary? font)
        {
            // A ToUnicode CMap is read first and takes priority over every other mapping in Text.
            if (font?.Elements.GetDictionary("/ToUnicode")?.Stream is { } map) ReadCMap(map.UnfilteredValue, toUnicode, []);
            var encoding = Deref(font?.Elements["/Encoding"]);
            string encodingName = (encoding as PdfName)?.Value ?? "";
            composite = font?.Elements.GetName("/Subtype") == "/Type0";
            if (composite)
            {
                if (encoding is PdfDictionary { Stream: { } cmap }) ReadCMap(cmap.UnfilteredValue, [], spaces);
                // The UCS2 and UTF16 CMaps decode as big-endian UTF-16. Other names go through
                // CodePage, and a name it does not know leaves this null.
                multiByte = encodingName.Contains("UCS2") || encodingName.Contains("UTF16") ? Encoding.BigEndianUnicode
                    : CodePage(encodingName) is int codePage ? Encoding.GetEncoding(codePage) : null;
                var cidFont = font!.Elements.GetArray("/DescendantFonts") is { Elements.Count: > 0 } descendants ? Deref(descendants.Elements[0]) as PdfDictionary : null;
                // Without /DW the CID default width is 1000.
                defaultWidth = cidFont?.Elements.ContainsKey("/DW") == true ? cidFont.Elements.GetReal("/DW") : 1000;
                var w = cidFont?.Elements.GetArray("/W")?.Elements;
                // /W mixes two forms: "c [w1 w2 …]" gives widths to c, c+1 and so on, while
                // "cfirst clast w" gives one width to the whole range. The loop steps 2 or 3
                // entries accordingly.
                for (int i = 0; w != null && i + 1 < w.Count;)
                {
                    int first = (int)Number(w[i]);
                    if (Deref(w[i + 1]) is PdfArray list)
                    {
                        for (int k = 0; k < list.Elements.Count; k++) widths[first + k] = Number(list.Elements[k]);
                        i += 2;
                    }
                    else
                    {
                        // A range is capped at 65536 codes, so a huge clast cannot run the loop
                        // away.
                        for (int c = first; c <= (int)Number(w[i + 1]) && c - first < 65536; c++) widths[c] = i + 2 < w.Count ? Number(w[i + 2]) : defaultWidth;
                        i += 3;
                    }
                }
                return;
            }

            var dictionary = encoding as PdfDictionary;
            if (dictionary != null) encodingName = dictionary.Elements.GetName("/BaseEncoding");
            // Only MacRoman gets its own code page; every other base encoding, or none, reads as
            // WinAnsi 1252.
            var codePageEncoding = Encoding.GetEncoding(encodingName == "/MacRomanEncoding" ? 10000 : 1252);
            simple = Enumerable.Range(0, 256).Select(b => codePageEncoding.GetString([(byte)b])).ToArray();
            int code = 0;
            // In /Differences a number sets the next code, and each name after it fills successive
            // codes. [65 /x /y] maps 65 to x and 66 to y.
            foreach (var item in dictionary?.Elements.GetArray("/Differences")?.Elements.AsEnumerable() ?? [])
            {
                if (Deref(item) is PdfName name)
                {
                    // An unknown glyph name keeps the base encoding's text for that code.
                    if (code is >= 0 and < 256) simple[code] = GlyphName(name.Value[1..]) ?? simple[code];
                    code++;
                }
                else code = (int)Number(item);
            }

            if (font?.Elements.GetArray("/Widths") is { } widthArray)
            {
                int firstChar = font.Elements.GetInteger("/FirstChar");
                for (int k = 0; k < widthArray.Elements.Count; k++) widths[firstChar + k] = Number(widthArray.Elements[k]);
                // Once /Widths is present, a code outside it uses /MissingWidth, or 0 if there is
                // none.
                defaultWidth = font.Elements.GetDictionary("/FontDescriptor")?.Elements.GetReal("/MissingWidth") ?? 0;
            }
            // Only the first entry of /FontMatrix is used as the scale from glyph units to text
            // space.
            if (font?.Elements.GetArray("/FontMatrix") is { Elements.Count: 6 } fontMatrix) scale = Number(fontMatrix.Elements[0]);
        }

        /// <summary>Code, offset and length of each code in the string bytes.</summary>
        public IEnumerable<(int Code, int Offset, int Length)> Codes(byte[] bytes)
        {
            for (int offset = 0; offset < bytes.Length;)
            {
                int length = CodeLength(bytes, offset);
                yield return (Value(bytes, offset, length), offset, length);
                offset += length;
            }
        }

        public string Text(byte[] bytes, int offset, int length, int code)
        {
            // The order is ToUnicode, then the simple table (low byte only), then the multi-byte
            // decoding. A code none of these covers yields an empty string.
            if (toUnicode.TryGetValue(code, out var text)) return text;
            if (simple != null) return simple[code & 0xFF];
            return multiByte?.GetString(bytes, offset, length) ?? string.Empty;
        }

        /// <summary>
        /// Example: a width of 600 at the default scale of 0.001 gives 0.6 of the font size.
        /// </summary>
        public double Width(int code) => (widths.TryGetValue(code, out var width) ? width : defaultWidth) * scale;

        private int CodeLength(byte[] bytes, int offset)
        {
            // The first codespace range that fits in the remaining bytes and contains the value
            // decides the length.
            foreach (var (length, low, high) in spaces)
            {
                if (offset + length > bytes.Length) continue;
                int value = Value(bytes, offset, length);
                if (value >= low && value <= high) return length;
            }
            // Identity and UCS-2 codes take two bytes; the CJK code pages one byte below 0x80.
            int fallback = !composite ? 1 : multiByte is { CodePage: not 1201 } && bytes[offset] < 0x80 ? 1 : 2;
            // Clipped so that a trailing odd byte becomes a one-byte code instead of reading past
            // the end.
            return Math.Min(fallback, bytes.Length - offset);
        }

        private static int Value(byte[] bytes, int offset, int length)
        {
            int value = 0;
            // Bytes are read big-endian: 0x12 0x34 gives 0x1234.
            for (int i = 0; i < length; i++) value = value << 8 | bytes[offset + i];
            return value;
        }

        /// <summary>
        /// Picks a code page by substrings of the CMap name, testing in this order; for example, a
        /// name containing GB maps to 936. Names matching none give null.
        /// </summary>
        private static int? CodePage(string cmap) =>
            cmap.Contains("GB") ? 936 : cmap.Contains("RKSJ") ? 932 : cmap.Contains("EUC") && !cmap.Contains("KSC") ? 20932
            : cmap.Contains("B5") || cmap.Contains("ETen") || cmap.Contains("HKscs") ? 950 : cmap.Contains("KSC") ? 949 : null;

        /// <summary>
        /// Reads bfchar/bfrange mappings into <paramref name="map"/> and codespace ranges into
        /// <paramref name="ranges"/>.
        /// </summary>
        private static void ReadCMap(byte[] data, Dictionary<int, string> map, List<(int, int, int)> ranges)
        {
            var tokens = PdfLexer.Tokenize(data);
            bool IsCode(int i) => i < tokens.Count && tokens[i].Kind == PdfTokenKind.HexString;
            for (int i = 0; i < tokens.Count; i++)
            {
                switch (tokens[i].Text)
                {
                    case "begincodespacerange":
                        // Each range is a pair of hex strings; the byte length of the low string
                        // sets the code length.
                        for (i++; IsCode(i) && IsCode(i + 1); i += 2)
                            ranges.Add((tokens[i].Bytes.Length, Value(tokens[i].Bytes, 0, tokens[i].Bytes.Length), Value(tokens[i + 1].Bytes, 0, tokens[i + 1].Bytes.Length)));
                        break;
                    case "beginbfchar":
                        for (i++; IsCode(i) && i + 1 < tokens.Count; i += 2)
                            map[Value(tokens[i].Bytes, 0, tokens[i].Bytes.Length)] = Target(tokens[i + 1]);
                        break;
                    case "beginbfrange":
                        for (i++; IsCode(i) && IsCode(i + 1) && i + 2 < tokens.Count;)
                        {
                            int low = Value(tokens[i].Bytes, 0, tokens[i].Bytes.Length), high = Value(tokens[i + 1].Bytes, 0, tokens[i + 1].Bytes.Length);
                            if (tokens[i + 2].Kind == PdfTokenKind.ArrayStart)
                            {
                                int j = i + 3;
                                // The array form gives one target per consecutive code starting at
                                // low.
                                for (int c = low; j < tokens.Count && tokens[j].Kind != PdfTokenKind.ArrayEnd; j++, c++) map[c] = Target(tokens[j]);
                                i = j + 1;
                            }
                            else
                            {
                                // The last character counts up through the range.
                                string first = Target(tokens[i + 2]);
                                // Example: <0041> <0043> <0061> maps 0x41, 0x42 and 0x43 to a, b
                                // and c. At most 65536 codes are filled.
                                for (int c = low; c <= high && c - low < 65536 && first.Length > 0; c++) map[c] = first[..^1] + (char)(first[^1] + c - low);
                                i += 3;
                            }
                        }
                        break;
                }
            }
        }

        private static string Target(PdfToken token) =>
            token.Kind == PdfTokenKind.Name ? GlyphName(token.Text) ?? string.Empty : Encoding.BigEndianUnicode.GetString(token.Bytes);

        /// <summary>
        /// Unicode for a glyph name: the ASCII names, a few common others, a letter with an accent
        /// name (eacute), uniXXXX and uXXXX.
        /// </summary>
        private static string? GlyphName(string name)
        {
            int index = Array.IndexOf(Ascii, name);
            // The index maps directly to a character: space (index 0) is 32 and A (index 33) is
            // 65.
            if (index >= 0) return ((char)(index + 32)).ToString();
            if (Other.TryGetValue(name, out var other)) return other;
            foreach (var (accent, mark) in Accent)
                if (name.Length == accent.Length + 1 && name.EndsWith(accent, StringComparison.Ordinal) && char.IsAsciiLetter(name[0]))
                    return (name[0] + mark).Normalize(NormalizationForm.FormC);
            string hex = name.StartsWith("uni") ? name[3..] : name.StartsWith('u') ? name[1..] : "";
            // Only whole groups of four hex digits are taken: uni00410042 gives AB, while a
            // five-digit u name gives null.
            if (hex.Length >= 4 && hex.Length % 4 == 0 && hex.All(char.IsAsciiHexDigit))
                return string.Concat(Enumerable.Range(0, hex.Length / 4).Select(i => (char)int.Parse(hex.Substring(i * 4, 4), NumberStyles.HexNumber)));
            return null;
        }

        private static Dictionary<string, string> Pairs(string list)
        {
            var parts = list.Split(' ');
            // Items are paired in order; an odd trailing item is dropped.
            return Enumerable.Range(0, parts.Length / 2).ToDictionary(i => parts[2 * i], i => parts[2 * i + 1]);
        }
    }
}
