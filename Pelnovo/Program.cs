/*
 * Entry point for the process. It stops early when the updater handles the arguments. Otherwise it
 * starts logging and exception handlers, allows one running instance through a named global mutex,
 * and runs the WPF App.
 */
using System;
using App.Updates;
using Shell;

namespace Pelnovo;

internal static class Program
{
    private static System.Threading.Mutex? _singleInstance;

    [STAThread]
    private static void Main(string[] args)
    {
        if (UpdateLauncher.TryRunUpdater(args))
        {
            return;
        }

        LogSession.Start();
        GlobalExceptionHandler.RegisterProcessHandlers();
        AppInitializer.Initialize();

        // 单实例：全局互斥；已有实例时直接退出
        _singleInstance = new System.Threading.Mutex(initiallyOwned: true,
            "Global\\Pelnovo.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            new DiagnosticLogger().Info("[启动] 已有实例在运行，本次启动退出");
            Environment.Exit(0);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
        LogSession.Stop();
        // Keeps the mutex reachable until Run returns.
        GC.KeepAlive(_singleInstance);
    }
}
