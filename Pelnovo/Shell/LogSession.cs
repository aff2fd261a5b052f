/*
 * Start configures logging and Stop shuts it down, once at process end.
 */
using Pelnovo.Support;

namespace Shell;

/// <summary>进程会话的首尾：开始时配置日志，结束时刷新并关闭日志。</summary>
internal static class LogSession
{
    public static void Start() => LogSetup.Configure();

    public static void Stop() => LogSetup.Shutdown();
}
