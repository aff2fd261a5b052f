/*
 * Runs startup cleanup by removing stale temporary directories through TempCleaner.
 */
using App.Updates;

namespace Shell;

/// <summary>单实例检查前的一次性进程准备：清理上次升级留下的临时目录。</summary>
internal static class AppInitializer
{
    public static void Initialize() => TempCleaner.CleanStaleTempDirs();
}
