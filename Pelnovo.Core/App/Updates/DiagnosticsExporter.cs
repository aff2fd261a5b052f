/*
 * Gathers a diagnostic snapshot and packages it with the log files into a zip that users can
 * forward. CollectDiagnostics measures the logs and probes version, OS, bitness, engine and
 * licence state. BuildSummary turns that snapshot into the text used both for copying and for the
 * package's system-info entry. Export takes one snapshot, then writes the summary, the readme and
 * every matching log, each redacted again, into a timestamped zip, and logs one line. Log location
 * and naming come from LogSetup, and LastErrorTime depends on the line layout configured there.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using A;
using Reporting.Models;
using Pelnovo.Support;

namespace App.Updates;

/// <summary>
/// <see cref="IDiagnosticsExporter"/> 的实际实现：生成诊断摘要并导出诊断包。
///
/// 日志写入时已经脱敏。诊断包本身再做一遍
/// <see cref="SensitiveDataRedactor"/> 兜底，防的是旧日志里的残留。
/// </summary>
public sealed class DiagnosticsExporter : IDiagnosticsExporter
{
    public DiagnosticsExporter(
        ILogger logger,
        IEngineStatus engineStatus,
        ILicenseStore licenseStore)
    {
        _logger = logger;
        _engineStatus = engineStatus;
        _licenseStore = licenseStore;
    }

    public string LogDirectory => LogSetup.LogDirectory;

    public DiagnosticEnvironment CollectDiagnostics()
    {
        // Uses the same directory and file pattern that Export packs, so the counts describe the
        // files that go into the package.
        var (logFileCount, logLineCount) = MeasureLogs();

        return new DiagnosticEnvironment(
            AppVersion(),
            Environment.OSVersion.Version.ToString(),
            Environment.Is64BitProcess,
            EngineExists(),
            _engineStatus.IsAvailable,
            _licenseStore.Load() is not null,
            logFileCount,
            logLineCount,
            LastErrorTime());
    }

    public string BuildSummaryText()
    {
        return BuildSummary(CollectDiagnostics());
    }

    public DiagnosticBundle Export(string targetDirectory)
    {
        // Blank or whitespace-only directories are rejected before anything is created on disk.
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            throw new ArgumentException("导出目录不能为空。", nameof(targetDirectory));
        }

        Directory.CreateDirectory(targetDirectory);

        // The snapshot is taken once, before the archive is written, so the summary entry, the
        // returned counts and the log line share one set of numbers. The Info line written after
        // the archive closes is not in the package.
        var snapshot = CollectDiagnostics();
        // Local time to the second, giving names like Pelnovo-diagnostics-yyyyMMdd-HHmmss.zip.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var packagePath = Path.Combine(targetDirectory, $"Pelnovo-diagnostics-{stamp}.zip");

        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            AddEntry(archive, SummaryEntryName, BuildSummary(snapshot));
            AddEntry(archive, ReadmeEntryName, BuildReadme());

            // Sorted oldest first by last write time, so entries appear in the order the logs were
            // written.
            foreach (var file in EnumerateLogFiles().OrderBy(f => f.LastWriteTime))
            {
                var sanitized = SensitiveDataRedactor.Redact(ReadAllText(file.FullName));
                AddEntry(archive, $"{LogEntryPrefix}{file.Name}", sanitized);
            }
        }

        _logger.Info(
            $"[诊断] 已导出诊断包，日志 {snapshot.LogFileCount} 个、{snapshot.LogLineCount} 行");

        return new DiagnosticBundle(packagePath, snapshot.LogFileCount, snapshot.LogLineCount);
    }

    private static string BuildSummary(DiagnosticEnvironment snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("卷宗匠 Pelnovo · 诊断摘要");
        sb.AppendLine(new string('-', 40));
        // Generation time is read now rather than taken from the snapshot, so it can differ
        // slightly from when the counts were measured.
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"软件版本：{snapshot.AppVersion}");
        sb.AppendLine($"操作系统：Windows {snapshot.WindowsVersion}（{(snapshot.Is64Bit ? "64 位" : "32 位")}）");
        sb.AppendLine($"运行架构：{(snapshot.Is64Bit ? "x64" : "x86")}");
        sb.AppendLine($"加密引擎：{(snapshot.EngineReady ? "已就位" : "未找到 tools\\qpdf\\qpdf.exe")}");
        sb.AppendLine($"本地 OCR：{(snapshot.OcrReady ? "已就位" : "未安装模型")}");
        sb.AppendLine($"授权状态：{(snapshot.Activated ? "已激活" : "未激活")}");
        sb.AppendLine($"日志文件：{snapshot.LogFileCount} 个，共 {snapshot.LogLineCount} 行");
        sb.AppendLine($"最近一次错误：{snapshot.LastErrorTime ?? "无"}");
        sb.AppendLine();
        sb.AppendLine("本摘要不含文件名、文件路径、文件内容、邮箱、授权码与机器码。");
        return sb.ToString();
    }

    private static string BuildReadme()
    {
        var sb = new StringBuilder();
        sb.AppendLine("卷宗匠 Pelnovo · 诊断包说明");
        sb.AppendLine(new string('=', 40));
        sb.AppendLine();
        sb.AppendLine("【包里有什么】");
        sb.AppendLine("  system-info.txt  软件版本、系统版本、组件是否就位、授权状态");
        sb.AppendLine("  logs\\            运行日志：做了什么、在哪个环节出错");
        sb.AppendLine();
        sb.AppendLine("【包里没有什么，可放心转发】");
        sb.AppendLine("  - 没有被处理过的任何文件，也没有文件副本");
        sb.AppendLine("  - 没有文件名、文件路径、文件内容");
        sb.AppendLine("  - 没有你的邮箱、授权码、机器码");
        sb.AppendLine("  - 没有订单信息");
        sb.AppendLine();
        sb.AppendLine("【日志是怎么脱敏的】");
        sb.AppendLine("  盘符路径          →  <path>");
        sb.AppendLine("  裸文件名          →  <file>");
        sb.AppendLine("  邮箱地址          →  <email>");
        sb.AppendLine("  授权码            →  <license>");
        sb.AppendLine("  长哈希（机器码）  →  <hash>");
        sb.AppendLine();
        sb.AppendLine("【反馈时请一并说明】");
        sb.AppendLine("  1. 你做了什么（一行一步）");
        sb.AppendLine("  2. 看到什么（提示文字、是否卡住、是否闪退）");
        sb.AppendLine("  3. 期望是什么");
        sb.AppendLine("  4. 能否稳定重现（每次 / 偶尔 / 只出现一次）");
        return sb.ToString();
    }

    private static string AppVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null ? "未知" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static bool EngineExists() => QpdfTool.Locate().IsAvailable;

    private static string? LastErrorTime()
    {
        // Only the current day's main file is inspected, so errors from earlier days or in today's
        // rolled-over archives are not reported.
        var today = Path.Combine(LogSetup.LogDirectory, LogSetup.CurrentFileName);
        try
        {
            if (!File.Exists(today))
            {
                return null;
            }

            // 只取今日日志里最后一条 ERROR/FATAL 的时间。
            var lines = ReadAllText(today).Split('\n');
            // Scans from the end so the first hit is the latest entry. The markers rely on
            // LogSetup's layout, where the upper-case level follows the first pipe.
            for (var i = lines.Length - 1; i >= 0; i--)
            {
                var line = lines[i];
                if (line.Contains("|ERROR") || line.Contains("|FATAL"))
                {
                    // The longdate layout begins with the date and time to the second in 19
                    // characters, so fractional seconds and the rest of the line are dropped.
                    // Shorter lines are returned trimmed.
                    return line.Length >= 19 ? line[..19] : line.Trim();
                }
            }
        }
        catch
        {
            // 摘要是附带信息，读不到就留空，绝不为此报错。
        }

        return null;
    }

    private static IEnumerable<FileInfo> EnumerateLogFiles()
    {
        // A missing directory yields no files instead of throwing, so the counts become zero and
        // the package holds only the summary and the readme.
        if (!Directory.Exists(LogSetup.LogDirectory))
        {
            yield break;
        }

        // The pattern also covers the archive files "pelnovo-date.N.log" that NLog rolls over to.
        foreach (var path in Directory.EnumerateFiles(LogSetup.LogDirectory, "pelnovo*.log"))
        {
            FileInfo info;
            try
            {
                info = new FileInfo(path);
            }
            catch
            {
                continue;
            }
            yield return info;
        }
    }

    private static (int files, int lines) MeasureLogs()
    {
        var files = 0;
        var lines = 0;

        foreach (var file in EnumerateLogFiles())
        {
            // A file is counted even when it cannot be read; only its lines are lost.
            files++;
            try
            {
                var text = ReadAllText(file.FullName);
                if (text.Length == 0)
                {
                    continue;
                }

                // Newline characters are counted, plus one for an unterminated last line: "a\nb"
                // gives 2, "a\nb\n" also gives 2, and an empty file adds nothing.
                lines += text.Count(c => c == '\n');
                if (!text.EndsWith('\n'))
                {
                    lines++;
                }
            }
            catch
            {
                // 单个日志读不出来不影响整体统计。
            }
        }

        return (files, lines);
    }

    // 日志文件可能正由本进程的 NLog 写入：
    //   * 以 FileShare.ReadWrite 打开，写入方持有句柄时也能读取。
    //   * 按 UTF-8 读取，并检测 BOM。
    private static string ReadAllText(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static void AddEntry(ZipArchive archive, string entryName, string content)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        // UTF-8 without a BOM. The writer is declared last so it is disposed first, which flushes
        // its buffer into the entry stream before that stream closes.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }

    // ZIP 内部统一用正斜杠。
    private const string SummaryEntryName = "system-info.txt";
    private const string ReadmeEntryName = "README.txt";
    private const string LogEntryPrefix = "logs/";

    private readonly ILogger _logger;
    private readonly IEngineStatus _engineStatus;
    private readonly ILicenseStore _licenseStore;
}
