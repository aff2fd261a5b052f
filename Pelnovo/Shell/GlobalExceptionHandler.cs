/*
 * Catches exceptions nothing else handled, at three levels. Process-wide and unobserved task
 * exceptions are only logged, while UI-thread exceptions are logged, marked handled so the app
 * keeps running, and reported in one warning box. RegisterDispatcherHandler does nothing until an
 * Application exists, so it has to be called after the Application is created. Both kinds of
 * handler write to the shared OwnLog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Shell;

/// <summary>
/// 进程级异常兜底。
///
/// - 界面线程未处理异常：拦截、落盘、弹出克制提示，<b>进程不退出</b>，尽最大可能让软件继续运行；
/// - 进程级 / 后台任务未观察异常：落盘；
/// - 提示弹窗一轮只弹一次（避免连锁异常刷屏无法关闭）。
/// </summary>
internal static class GlobalExceptionHandler
{
    /// <summary>
    /// Starts at 0 and is set to 1 by the first warning box. Nothing here resets it, so every later
    /// UI-thread exception is only logged.
    /// </summary>
    private static int s_shown;
    /// <summary>
    /// Stops repeated calls from attaching the handlers twice, which would log each exception
    /// twice.
    /// </summary>
    private static bool s_installed;

    /// <summary>挂进程级与后台任务异常兜底，重复调用无效果。</summary>
    public static void RegisterProcessHandlers()
    {
        if (s_installed)
        {
            return;
        }

        s_installed = true;

        // This event cannot stop the process from ending, so logging is all it does. A
        // non-Exception ExceptionObject is logged as null.
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            OwnLog.Fatal("[异常] 进程级未处理异常，即将退出", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += static (_, e) =>
        {
            OwnLog.Error("[异常] 后台任务异常未观察", e.Exception);
            // Marking the exception observed stops the runtime from escalating it further.
            e.SetObserved();
        };
    }

    /// <summary>挂界面线程兜底（<c>Application.Current</c> 为 null 时为空操作）。</summary>
    public static void RegisterDispatcherHandler()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        app.DispatcherUnhandledException += OnDispatcherUnhandledException;
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        OwnLog.Error("[异常] 界面线程未处理异常，已拦截并保持运行", e.Exception);
        // Without this, WPF would shut the application down after the handler returns.
        e.Handled = true;

        // 本轮已弹过提示 → 后续异常一律静默落盘（防连锁弹窗）
        if (Interlocked.Exchange(ref s_shown, 1) != 0)
        {
            return;
        }

        // The latch is set before the box opens, so an exception raised while it is showing only
        // logs.
        try
        {
            MessageBox.Show(
                "这一步没能完成，错误已记录到本机日志。\n\n" +
                "可以继续使用其它功能；如果反复出现，请到「关于与反馈」页导出诊断包发给我们。\n" +
                "诊断包只含运行日志与系统版本，不含你的任何文件。",
                "卷宗匠 Pelnovo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch
        {
            // 提示弹不出来也无所谓 —— 关键是进程不能死
        }
    }

    private static readonly App.Updates.DiagnosticLogger OwnLog = new();
}
