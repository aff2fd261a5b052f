/*
 * Appends timestamped lines to updater.log in a logs folder under the local application-data
 * directory. Once the file grows past 2 MB it is emptied before the next line is written. Any
 * failure while logging is swallowed, so a caller is never interrupted by the logger itself.
 */
namespace App.Updates;

/// <summary>升级工具自己的日志，和主程序的日志分开放，出问题方便排查。</summary>
internal static class UpdateLogger
{
    private static readonly object sync = new();

    public static void WriteLog(string message)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "Pelnovo", "logs");
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, "updater.log");
            // The lock makes the size check, the truncation and the append one step for threads in
            // this process.
            lock (sync)
            {
                var info = new FileInfo(logPath);
                if (info.Exists && info.Length > 2 * 1024 * 1024) File.WriteAllText(logPath, string.Empty);
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
