/*
 * Runs the updater instead of the normal app when the command-line arguments parse into update
 * options. Returns true whenever that path is taken, even if the updater window failed to start.
 */
using System.Windows;
using A;
using App.Updates;

namespace Shell;

internal static class UpdateLauncher
{
    public static bool TryRunUpdater(string[] args)
    {
        if (!UpdateInstaller.TryParseUpdateArgs(args, out ApplyOptions? handoff) || handoff is null)
        {
            return false;
        }

        try
        {
            // Explicit shutdown mode keeps the process alive until UpdateWindow.OnClosed calls
            // Shutdown.
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run(new UpdateWindow(handoff));
        }
        catch (Exception ex)
        {
            // The failure message tells the user the previous version was left untouched and can
            // be opened directly.
            MessageBox.Show(
                "更新程序启动失败：" + ex.Message + "\n\n原版本未被改动，可以直接打开 Pelnovo.exe。",
                "卷宗匠 · 更新",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        return true;
    }
}
