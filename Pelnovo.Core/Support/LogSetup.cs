/*
 * Sets up process-wide NLog output to one daily file. The log directory is chosen once, from an
 * environment override or else the roaming application data folder. Configure installs the file
 * target the first time it is called, and Shutdown flushes and closes NLog. DiagnosticsExporter
 * reads the same directory, file naming and line layout defined here.
 */
using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Pelnovo.Support;

/// <summary>
/// NLog 进程级初始化，只做一次。
///
/// 日志写到 <c>%APPDATA%\Pelnovo\logs</c>。
/// 环境变量 PELNOVO_LOG_DIR 可覆盖该目录。
/// </summary>
public static class LogSetup
{
    private const string FileTemplate = "pelnovo-${shortdate}.log";

    /// <summary>日志目录。</summary>
    public static string LogDirectory { get; } = ResolveLogDirectory();

    /// <summary>今日日志文件名（与 ${shortdate} 对应：pelnovo-yyyy-MM-dd.log）。</summary>
    public static string CurrentFileName => $"pelnovo-{DateTime.Now:yyyy-MM-dd}.log";

    private static string ResolveLogDirectory()
    {
        var overridden = Environment.GetEnvironmentVariable("PELNOVO_LOG_DIR");
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            return overridden;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelnovo", "logs");
    }

    public static void Configure()
    {
        // The first caller flips the flag and proceeds; every later call returns at once, even if
        // that first attempt failed.
        if (Interlocked.Exchange(ref _configured, 1) == 1)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(LogDirectory);

            var config = new LoggingConfiguration();
            // Files roll over above 5 MiB into numbered archives, keeping at most 30. With
            // AutoFlush and KeepFileOpen off, each write reaches disk at once and no handle is
            // held between writes.
            var file = new FileTarget("pelnovo-file")
            {
                FileName = Path.Combine(LogDirectory, FileTemplate),
                ArchiveFileName = Path.Combine(LogDirectory, "pelnovo-${shortdate}.{#}.log"),
                ArchiveAboveSize = 5L * 1024 * 1024,
                MaxArchiveFiles = 30,
                Layout = "${longdate}|${level:uppercase=true:padding=-5}|${message}",
                KeepFileOpen = false,
                Encoding = Encoding.UTF8,
                AutoFlush = true
            };

            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file, "*");
            LogManager.Configuration = config;
        }
        catch
        {
            // 日志初始化失败绝不允许拖垮启动。
        }
    }

    public static void Shutdown()
    {
        try
        {
            LogManager.Shutdown();
        }
        catch
        {
            // 退出阶段的收尾工作，静默即可。
        }
    }

    private static int _configured;
}
