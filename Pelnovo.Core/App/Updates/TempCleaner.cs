/*
 * Deletes leftover subdirectories of the updater folder under the system temp path on a
 * thread-pool task, keeping the folder itself.
 */
namespace App.Updates;

/// <summary>
/// 升级工具的临时目录清理。
/// 清掉上一次留下的残留子目录，避免临时目录越积越大。
/// </summary>
public static class TempCleaner
{
    /// <summary>
    /// 在后台执行，不阻塞调用方。
    /// </summary>
    public static void CleanStaleTempDirs()
    {
        try
        {
            var updaterTempDir = Path.Combine(Path.GetTempPath(), "PelnovoUpdater");
            // If the folder does not exist there is nothing to clean, so no task is started.
            if (!Directory.Exists(updaterTempDir)) return;
            // The task is not awaited, and the outer catch covers only the path setup and
            // existence check, not the work inside the task.
            Task.Run(() =>
            {
                // 只删子目录，不删目录本身
                foreach (var dir in Directory.GetDirectories(updaterTempDir))
                {
                    try
                    {
                        // Deletes recursively; a failure on one subdirectory is swallowed so the
                        // loop continues with the rest.
                        Directory.Delete(dir, true);
                    }
                    catch { /* 被占用就放着，下次再清 */ }
                }
            });
        }
        catch { }
    }
}
