/*
 * Turns an existing PDF into a best-effort PDF/A copy and returns a report on the result.
 * CreateArchive opens the input with PDFsharp, strips script and automatic actions, clears
 * metadata, attaches a hand-built XMP packet and saves. It then edits the saved file on disk
 * twice: it normalizes the producer, then overwrites the metadata stream bytes with the archival
 * packet. InspectResult reopens that final file and runs six checks, each returning an
 * ArchiveCheck with a name key, a pass flag and a detail message. The mapping from PdfAConformance
 * to part and level appears in both WriteXmpPackage and CheckXmp, so the two must change together.
 */
using System.Text;
using A;
using Pelnovo.Domain.Enums;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Redaction.Patterns;

namespace App.Updates;

/// <summary>
/// PDF/A 归档导出。
/// </summary>
/// <remarks>
/// 真正的 PDF/A 需要嵌入全部字体、嵌入 ICC 配色方案、用规范化的 XMP 元数据
/// 取代文档信息字典——这超出了本引擎（PdfSharp）的能力范围。
/// 本类做的是"尽力而为"的归档整理：
///
/// <list type="bullet">
///   <item>清除 JavaScript / 自动动作（OpenAction、Names/JavaScript、/AA），归档文件不应携带可执行行为；</item>
///   <item>写入一个声明了 pdfaid 一致性的 XMP 包，是归档阅读器识别文件的主要线索；</item>
///   <item>对归档结果做一次**检查报告**，按当前一致性级别逐项列出是否达标（加密、字体嵌入、透明、
///     JavaScript、XMP 一致性、日期格式），而不是只统计加密。</item>
/// </list>
/// </remarks>
internal static class PdfAArchiver
{
    /// <summary>
    /// 把 <paramref name="inputPath"/> 归档（PDF/A 尽力而为）后保存到
    /// <paramref name="outputPath"/>。
    /// </summary>
    public static ArchiveReport CreateArchive(string inputPath, string outputPath, PdfAConformance conformance)
    {
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            throw new PdfProcessingException("找不到要归档的文件：" + inputPath);
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new PdfProcessingException("没有指定归档文件的输出位置。");
        }

        PdfSharpSetup.EnsureFontResolver();
        PdfFileHelper.EnsureDirectory(outputPath);

        string xmp;
        // The document is opened in Modify mode because the following steps edit catalog, page and
        // info dictionaries in place; the XMP text is kept outside the using block for the rewrite
        // after saving.
        using (PdfDocument document = PdfTextExtractor.OpenDocument(inputPath, PdfDocumentOpenMode.Modify))
        {
            document.Options.CompressContentStreams = true;

            RemoveActiveContent(document);
            PdfMetadataCleaner.ClearMetadata(document);
            document.Info.Elements.SetString("/Producer", "Pelnovo PDF/A Export");

            xmp = WriteXmpPackage(document, conformance);

            try
            {
                document.Save(outputPath);
            }
            catch (Exception ex)
            {
                // The save exception is wrapped with the original as inner exception, so failures
                // raised here surface as PdfProcessingException like the input checks above.
                throw new PdfProcessingException("保存归档文件失败：" + ex.Message, ex);
            }
        }

        // Both steps work on the saved file rather than the in-memory document, and the report is
        // built only afterwards, so InspectResult sees the bytes as they finally are on disk.
        PdfProducerNormalizer.Normalize(outputPath);
        RestoreXmpPackage(outputPath, xmp);

        return new ArchiveReport
        {
            Conformance = conformance,
            OutputPath = outputPath,
            Checks = InspectResult(outputPath, conformance)
        };
    }

    /// <summary>清除明显的可执行内容：JavaScript 名称树、OpenAction 和页面自动动作。</summary>
    private static void RemoveActiveContent(PdfDocument document)
    {
        PdfCatalog catalog = document.Internals.Catalog;

        // When /Names is absent the null-conditional makes this a no-op; the catalog-level /AA is
        // removed whether or not it exists.
        catalog.Elements.GetDictionary("/Names")?.Elements.Remove("/JavaScript");
        catalog.Elements.Remove("/AA");

        // OpenAction 可以是动作字典；若是 JavaScript 动作则移除，其它动作（比如 GoTo）保留。
        if (catalog.Elements.GetObject("/OpenAction") is PdfDictionary openAction &&
            string.Equals(openAction.Elements.GetName("/S"), "/JavaScript", StringComparison.Ordinal))
        {
            // An /OpenAction given as an array destination is not a PdfDictionary, so it never
            // reaches this removal and stays.
            catalog.Elements.Remove("/OpenAction");
        }

        // Page /AA entries are removed on every page, which is what CheckJavaScript later looks
        // for.
        foreach (PdfPage page in document.Pages)
        {
            page.Elements.Remove("/AA");
        }
    }

    /// <summary>
    /// 写一个最小但形态正确的 XMP 包挂到 /Metadata，并声明 pdfaid 一致性。
    /// </summary>
    private static string WriteXmpPackage(PdfDocument document, PdfAConformance conformance)
    {
        (int part, string level) = conformance switch
        {
            PdfAConformance.PdfA1b => (1, "B"),
            PdfAConformance.PdfA2b => (2, "B"),
            _ => (3, "B")
        };

        // 必填字段：dc:format、pdfaid:part、pdfaid:conformance。
        var xmp =
            "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
            "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
            "  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
            "    <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n" +
            $"      <pdfaid:part>{part}</pdfaid:part>\n" +
            $"      <pdfaid:conformance>{level}</pdfaid:conformance>\n" +
            "    </rdf:Description>\n" +
            "    <rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
            "      <dc:format>application/pdf</dc:format>\n" +
            "    </rdf:Description>\n" +
            "  </rdf:RDF>\n" +
            "</x:xmpmeta>\n" +
            "<?xpacket end=\"w\"?>";

        // Any conformance value other than PdfA1b and PdfA2b declares part 3; the packet is
        // encoded as UTF-8, so the byte-order-mark character in xpacket begin counts as three
        // bytes in later length calculations.
        var metadata = new PdfDictionary(document);
        metadata.CreateStream(Encoding.UTF8.GetBytes(xmp));
        document.Internals.AddObject(metadata);
        // The dictionary is registered as an indirect object before the catalog references it; the
        // returned string is reused after saving.
        document.Internals.Catalog.Elements.SetReference("/Metadata", metadata);
        return xmp;
    }

    /// <summary>
    /// PDFsharp 保存时会用自己生成的 XMP 取代 /Metadata。保存后把目录 /Metadata 指向的流内容
    /// 原位改写为归档的 XMP 包，在包尾 &lt;?xpacket end&gt; 之前补空白到原长度，/Length 与 xref 都不变。
    /// </summary>
    private static void RestoreXmpPackage(string path, string xmp)
    {
        long position;
        int length;
        using (PdfDocument saved = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
            PdfReference? reference = saved.Internals.Catalog.Elements.GetReference("/Metadata");
            // The rewrite is skipped when there is no metadata stream or when it carries a
            // /Filter, because encoded bytes cannot be replaced by the plain packet in place.
            if (reference?.Value is not PdfDictionary { Stream: not null } metadata || metadata.Elements.ContainsKey("/Filter"))
            {
                return;
            }

            // The reference position is the byte offset of the metadata object in the file, and
            // the stream length is the exact byte budget the packet must fill.
            position = reference.Position;
            length = metadata.Stream.Length;
        }

        // A packet longer than PDFsharp's stream cannot be written in place; the XMP check then reports it.
        var padding = length - Encoding.UTF8.GetByteCount(xmp);
        // Example: a 3000-byte stream and a 900-byte packet give 2100 spaces of padding; a
        // negative value leaves the file unchanged.
        if (padding < 0)
        {
            return;
        }

        byte[] bytes = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one char, so a string index equals a byte offset; starting the
        // search at the object's position makes the first "stream" keyword found the metadata
        // object's own.
        var start = Encoding.Latin1.GetString(bytes).IndexOf("stream", (int)position, StringComparison.Ordinal) + "stream".Length;
        // The keyword is followed by CRLF or LF, so a CR skips two bytes and anything else one.
        start += bytes[start] == '\r' ? 2 : 1;
        // The spaces go just before the closing xpacket, so the packet stays well-formed and its
        // byte count equals the stream length, keeping /Length and the xref offsets valid.
        var packet = xmp.Insert(xmp.LastIndexOf("<?xpacket end", StringComparison.Ordinal), new string(' ', padding));
        Encoding.UTF8.GetBytes(packet).CopyTo(bytes, start);
        File.WriteAllBytes(path, bytes);
    }

    // ---------------------------------------------------------------- 检查
    /// <summary>
    /// 对归档结果做一次**检查报告**。
    /// 按当前一致性级别，逐项报出对 PDF/A 的达标情况：加密、XMP、字体、透明、JavaScript、日期。
    /// </summary>
    private static IReadOnlyList<ArchiveCheck> InspectResult(string path, PdfAConformance conformance)
    {
        var checks = new List<ArchiveCheck>();

        PdfDocument reopened;
        try
        {
            reopened = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        }
        catch (Exception ex)
        {
            // When the output cannot be reopened, every check fails under the same six keys in the
            // same order as the normal path, so the report keeps one shape.
            return new List<ArchiveCheck>
            {
                MakeFail("Archive.Check.Encryption", "归档结果无法重新打开：" + ex.Message),
                MakeFail("Archive.Check.Xmp", "归档结果无法重新打开。"),
                MakeFail("Archive.Check.Fonts", "归档结果无法重新打开。"),
                MakeFail("Archive.Check.Transparency", "归档结果无法重新打开。"),
                MakeFail("Archive.Check.JavaScript", "归档结果无法重新打开。"),
                MakeFail("Archive.Check.Metadata", "归档结果无法重新打开。")
            };
        }

        using (reopened)
        {
            // Encryption is judged from the raw file bytes rather than from the parsed document.
            checks.Add(CheckEncryption(path));
            checks.Add(CheckXmp(reopened, conformance));
            checks.Add(CheckFonts(reopened));
            checks.Add(CheckTransparency(reopened, conformance));
            checks.Add(CheckJavaScript(reopened));
            checks.Add(CheckMetadata(reopened));
        }

        return checks;
    }

    /// <summary>加密项：检查文件尾部是否还有 /Encrypt（所有 PDF/A 一致性级别都要求禁止加密）。</summary>
    private static ArchiveCheck CheckEncryption(string path)
    {
        var encrypted = HasEncryptDictionary(path);
        return new ArchiveCheck
        {
            NameKey = "Archive.Check.Encryption",
            Passed = !encrypted,
            Detail = encrypted
                ? "检测到 /Encrypt，归档文件仍受加密保护。"
                : "未检测到加密字典，符合 PDF/A 要求。"
        };
    }

    /// <summary>XMP 一致性：目录 /Metadata 里的 XMP 是否声明了与所选级别匹配的 part/conformance。</summary>
    private static ArchiveCheck CheckXmp(PdfDocument document, PdfAConformance conformance)
    {
        // This mirrors the mapping in WriteXmpPackage, kept as strings because they are matched as
        // literal text, for example <pdfaid:part>2</pdfaid:part> for PdfA2b.
        var (part, level) = conformance switch
        {
            PdfAConformance.PdfA1b => ("1", "B"),
            PdfAConformance.PdfA2b => ("2", "B"),
            _ => ("3", "B")
        };

        try
        {
            if (document.Internals.Catalog.Elements.GetObject("/Metadata") is not PdfDictionary metadata ||
                metadata.Stream is null)
            {
                return MakeFail("Archive.Check.Xmp", "目录里没有 /Metadata 元数据流。");
            }

            // UnfilteredValue yields the decoded bytes, so the text search works whether or not
            // the saved stream is compressed.
            var xml = Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue);
            var partOk = xml.Contains($"<pdfaid:part>{part}</pdfaid:part>", StringComparison.Ordinal);
            var levelOk = xml.Contains($"<pdfaid:conformance>{level}</pdfaid:conformance>", StringComparison.Ordinal);

            return new ArchiveCheck
            {
                NameKey = "Archive.Check.Xmp",
                Passed = partOk && levelOk,
                Detail = partOk && levelOk
                    ? $"XMP 已声明 pdfaid:part={part}、conformance={level}。"
                    : $"XMP 中未找到期望的 pdfaid:part={part} / conformance={level}。"
            };
        }
        catch (Exception ex)
        {
            // A read failure becomes a failed check instead of propagating, so the remaining
            // checks still run.
            return MakeFail("Archive.Check.Xmp", "读取 XMP 失败：" + ex.Message);
        }
    }

    /// <summary>字体嵌入项：页面资源里用到的所有字体是否都带 FontDescriptor 的 FontFile。</summary>
    private static ArchiveCheck CheckFonts(PdfDocument document)
    {
        // fontUsage maps a base font name to whether every occurrence seen so far is embedded;
        // visitedResources uses reference identity so a shared resource dictionary is scanned
        // once.
        var fontUsage = new Dictionary<string, bool>(StringComparer.Ordinal);
        var visitedResources = new HashSet<PdfDictionary>(new PdfDictionaryReferenceComparer());

        foreach (PdfPage page in document.Pages)
        {
            CollectFonts(page.Elements.GetDictionary("/Resources"), visitedResources, fontUsage, depth: 0);
        }

        // An empty map means no font entry was found in any page or form resources, and that case
        // passes.
        if (fontUsage.Count == 0)
        {
            return new ArchiveCheck
            {
                NameKey = "Archive.Check.Fonts",
                Passed = true,
                Detail = "页面资源里没有字体对象（可能是纯图像扫描件），无字体嵌入要求。"
            };
        }

        // The keys are already unique, so the list holds one entry per unembedded base name; the
        // count covers all of them, but only the first eight are named.
        var unembedded = fontUsage
            .Where(kvp => !kvp.Value)
            .Select(kvp => kvp.Key)
            .Distinct()
            .ToList();

        return new ArchiveCheck
        {
            NameKey = "Archive.Check.Fonts",
            Passed = unembedded.Count == 0,
            Detail = unembedded.Count == 0
                ? $"共 {fontUsage.Count} 个字体，全部已嵌入。"
                : $"检测到 {unembedded.Count} 个未嵌入字体：{string.Join("、", unembedded.Take(8))}。" +
                  "PdfSharp 无法嵌入系统字体，这一项需要在本机安装对应字体或改用带嵌入字体的源文件。"
        };
    }

    /// <summary>
    /// 透明度检查：页面组（/Group /S /Transparency）和带 &lt;1 不透明度的扩展图形状态（/ExtGState /ca /CA）。
    /// 组对象本身无法被移除（PdfSharp 保存时会重新写入），所以这里只能报出检测结果供人工判断。
    /// </summary>
    private static ArchiveCheck CheckTransparency(PdfDocument document, PdfAConformance conformance)
    {
        // groupPages counts pages, while translucentStates collects ExtGState names across pages,
        // so a name used on several pages is listed once.
        var groupPages = 0;
        var translucentStates = new HashSet<string>(StringComparer.Ordinal);

        foreach (PdfPage page in document.Pages)
        {
            PdfDictionary? group = page.Elements.GetDictionary("/Group");
            if (group is not null && string.Equals(group.Elements.GetName("/S"), "/Transparency", StringComparison.Ordinal))
            {
                groupPages++;
            }

            PdfDictionary? resources = page.Elements.GetDictionary("/Resources");
            // Only ExtGState entries in the page's own resources are examined, not those inside
            // form XObjects.
            PdfDictionary? extGStates = resources?.Elements.GetDictionary("/ExtGState");
            if (extGStates is null)
            {
                continue;
            }

            foreach (PdfName state in extGStates.Elements.KeyNames)
            {
                if (extGStates.Elements.GetDictionary(state.Value) is not { } dict)
                {
                    continue;
                }

                // A state is marked when either its fill alpha (/ca) or its stroke alpha (/CA) is
                // below opaque.
                if (IsBelowOpaque(dict, "/ca") || IsBelowOpaque(dict, "/CA"))
                {
                    translucentStates.Add(state.Value.TrimStart('/'));
                }
            }
        }

        var issues = new List<string>();
        if (groupPages > 0)
        {
            issues.Add($"{groupPages} 个页面带 /Group /S /Transparency（PdfSharp 保存时会自动写入，本引擎无法移除）");
        }

        if (translucentStates.Count > 0)
        {
            issues.Add("ExtGState " + string.Join("、", translucentStates.Take(4)) + " 的透明度小于 1");
        }

        // For any level other than PDF/A-1b this check always passes, and the detail only
        // describes what was found.
        if (conformance != PdfAConformance.PdfA1b)
        {
            // PDF/A-2b 允许透明，但本引擎的归档是"尽力而为"，不做透明展平；
            // 若透明存在就如实报出。
            return new ArchiveCheck
            {
                NameKey = "Archive.Check.Transparency",
                Passed = true,
                Detail = issues.Count == 0
                    ? "未检测到透明；本归档级别允许透明。"
                    : "检测到透明（" +
                      string.Join("；", issues) + "），当前归档级别允许透明。"
            };
        }

        // Under PDF/A-1b any transparency group page or translucent state fails the check.
        return new ArchiveCheck
        {
            NameKey = "Archive.Check.Transparency",
            Passed = issues.Count == 0,
            Detail = issues.Count == 0
                ? "未检测到透明对象，符合 PDF/A-1 要求。"
                : "检测到透明（" +
                  string.Join("；", issues)
                  + "），PDF/A-1 不允许透明。若源文件中确实没有半透明内容，可改选 PDF/A-2b。"
        };
    }

    /// <summary>
    /// A missing or non-numeric entry counts as 1, fully opaque; with the 0.999 threshold, 0.9995
    /// counts as opaque while 0.5 returns true.
    /// </summary>
    private static bool IsBelowOpaque(PdfDictionary dictionary, string key)
    {
        PdfItem? item = dictionary.Elements.GetValue(key);
        var value = item switch
        {
            PdfReal real => real.Value,
            PdfInteger integer => integer.Value,
            _ => 1d
        };

        return value < 0.999d;
    }

    /// <summary>JavaScript / 自动动作检查。这一项归档级别无关。</summary>
    private static ArchiveCheck CheckJavaScript(PdfDocument document)
    {
        // Each page with /AA adds its own identical entry, and only the first four issues appear
        // in the detail.
        var issues = new List<string>();
        PdfDictionary catalog = document.Internals.Catalog;

        if (catalog.Elements.GetDictionary("/Names")?.Elements.ContainsKey("/JavaScript") == true)
        {
            issues.Add("目录 /Names 下仍有 /JavaScript 名称树");
        }

        if (catalog.Elements.GetObject("/OpenAction") is PdfDictionary openAction &&
            string.Equals(openAction.Elements.GetName("/S"), "/JavaScript", StringComparison.Ordinal))
        {
            issues.Add("/OpenAction 指向 JavaScript 动作");
        }

        if (catalog.Elements.ContainsKey("/AA"))
        {
            issues.Add("目录仍有自动动作 /AA");
        }

        foreach (PdfPage page in document.Pages)
        {
            if (page.Elements.ContainsKey("/AA"))
            {
                issues.Add("页面仍有自动动作 /AA");
            }
        }

        return new ArchiveCheck
        {
            NameKey = "Archive.Check.JavaScript",
            Passed = issues.Count == 0,
            Detail = issues.Count == 0
                ? "未检测到 JavaScript 或自动执行动作。"
                : string.Join("；", issues.Take(4)) + "。"
        };
    }

    /// <summary>日期格式检查：文档信息字典里的 CreationDate / ModDate 必须是 PDF 日期串。</summary>
    private static ArchiveCheck CheckMetadata(PdfDocument document)
    {
        // When /ModDate is absent, /ModificationDate is used instead.
        PdfItem? created = document.Info.Elements.GetValue("/CreationDate");
        PdfItem? modified = document.Info.Elements.GetValue("/ModDate")
                            ?? document.Info.Elements.GetValue("/ModificationDate");

        // A missing entry yields null, which IsPdfDate rejects, so a document without both dates
        // fails.
        var createdOk = IsPdfDate(created);
        var modifiedOk = IsPdfDate(modified);

        return new ArchiveCheck
        {
            NameKey = "Archive.Check.Metadata",
            Passed = createdOk && modifiedOk,
            Detail = createdOk && modifiedOk
                ? $"文档信息日期格式合法（创建 {FormatDate(created)}，修改 {FormatDate(modified)}）。"
                : $"日期字段格式不合法（创建 \"{FormatDate(created)}\"，修改 \"{FormatDate(modified)}\"）。"
        };
    }

    /// <summary>
    /// Any other item type, including null, formats as an empty string.
    /// </summary>
    private static string FormatDate(PdfItem? item) =>
        // PdfDate 与 PdfString 两种类型都可能出现，需要分别处理。
        item switch
        {
            PdfString str => str.Value,
            PdfDate date => date.ToString(),
            _ => string.Empty
        };

    private static bool IsPdfDate(PdfItem? item)
    {
        // A value already parsed as PdfDate is accepted without inspecting its text.
        if (item is PdfDate)
        {
            return true;
        }

        if (item is not PdfString str)
        {
            return false;
        }

        var value = str.Value;
        if (string.IsNullOrEmpty(value) || !value.StartsWith("D:", StringComparison.Ordinal))
        {
            return false;
        }

        // D: 后至少 14 位数字（YYYYMMDDHHmmSS），随后才是可选的时区字段。
        ReadOnlySpan<char> body = value.AsSpan(2);
        // Example: "D:" followed by twelve digits fails this length test, while fourteen digits
        // pass whatever follows them.
        if (body.Length < 14)
        {
            return false;
        }

        for (var i = 0; i < 14; i++)
        {
            if (!char.IsAsciiDigit(body[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>检查文件末尾 4096 字节内是否出现 /Encrypt。</summary>
    private static bool HasEncryptDictionary(string path)
    {
        try
        {
            // Only the last 4096 bytes, where the trailer sits, are searched; a shorter file is
            // searched whole.
            byte[] bytes = File.ReadAllBytes(path);
            var tailLength = Math.Min(4096, bytes.Length);
            return Encoding.Latin1.GetString(bytes, bytes.Length - tailLength, tailLength)
                .Contains("/Encrypt", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>递归收集资源字典里的字体，记录每个字体是否带 FontFile 嵌入。</summary>
    private static void CollectFonts(PdfDictionary? resources,
        HashSet<PdfDictionary> visited, Dictionary<string, bool> fontUsage, int depth)
    {
        // Depth 0 is the page's own resources, so forms nested up to six levels below the page are
        // scanned and deeper ones ignored; the visited set stops cycles and repeat scans.
        if (resources is null || depth > 6)
        {
            return;
        }

        if (!visited.Add(resources))
        {
            return;
        }

        if (resources.Elements.GetDictionary("/Font") is { } fonts)
        {
            foreach (var key in fonts.Elements.Keys)
            {
                if (fonts.Elements.GetDictionary(key) is not { } font)
                {
                    continue;
                }

                // Without /BaseFont, the resource key (such as /F1) stands in as the font's name.
                var baseFont = font.Elements.GetName("/BaseFont");
                if (string.IsNullOrEmpty(baseFont))
                {
                    baseFont = key;
                }

                // Subset prefixes are stripped, so "ABCDEF+Arial" is stored as "Arial". Fonts are
                // keyed by this name; once one occurrence is not embedded, the font stays marked
                // as not embedded, whatever the page order.
                baseFont = baseFont.TrimStart('/');
                if (baseFont.Contains('+', StringComparison.Ordinal))
                {
                    baseFont = baseFont[(baseFont.IndexOf('+') + 1)..];
                }

                fontUsage[baseFont] = HasEmbeddedFont(font) && fontUsage.GetValueOrDefault(baseFont, true);
            }
        }

        if (resources.Elements.GetDictionary("/XObject") is { } xObjects)
        {
            foreach (var key in xObjects.Elements.Keys)
            {
                if (xObjects.Elements.GetDictionary(key) is not { } xObject)
                {
                    continue;
                }

                // Only form XObjects have their own resources scanned; images and other subtypes
                // are skipped.
                if (string.Equals(xObject.Elements.GetName("/Subtype"), "/Form", StringComparison.Ordinal))
                {
                    CollectFonts(xObject.Elements.GetDictionary("/Resources"), visited, fontUsage, depth + 1);
                }
            }
        }
    }

    /// <summary>判断字体是否把字形数据直接带在 FontDescriptor 里（FontFile / FontFile2 / FontFile3）。</summary>
    private static bool HasEmbeddedFont(PdfDictionary font)
    {
        // A font counts as embedded when its descriptor has any of the three font-file keys; for
        // Type0 fonts only the first descendant is consulted.
        PdfDictionary? descriptor = font.Elements.GetDictionary("/FontDescriptor");
        if (descriptor is null)
        {
            // Type0 字体把 FontDescriptor 放在 DescendantFonts 里。
            if (font.Elements.GetArray("/DescendantFonts") is { Elements.Count: > 0 } descendants &&
                descendants.Elements[0] is PdfDictionary descendant)
            {
                descriptor = descendant.Elements.GetDictionary("/FontDescriptor");
            }
        }

        if (descriptor is null)
        {
            // A font with no descriptor, either directly or through a descendant, is reported as
            // not embedded.
            return false;
        }

        return descriptor.Elements.ContainsKey("/FontFile")
               || descriptor.Elements.ContainsKey("/FontFile2")
               || descriptor.Elements.ContainsKey("/FontFile3");
    }

    /// <summary>失败项辅助构造。</summary>
    private static ArchiveCheck MakeFail(string name, string detail) => new()
    {
        NameKey = name,
        Passed = false,
        Detail = detail
    };

    /// <summary>
    /// 比较两个字典时按引用相等，而不是按结构相等——资源字典常被页面、
    /// 表单 XObject 等多处共享，按引用可以避免重复收集。
    /// </summary>
    private sealed class PdfDictionaryReferenceComparer : IEqualityComparer<PdfDictionary>
    {
        public bool Equals(PdfDictionary? x, PdfDictionary? y) => ReferenceEquals(x, y);

        /// <summary>
        /// RuntimeHelpers.GetHashCode returns the identity hash, which stays consistent with
        /// ReferenceEquals whatever GetHashCode override PdfDictionary has.
        /// </summary>
        public int GetHashCode(PdfDictionary obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

}
