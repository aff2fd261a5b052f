/*
 * Builds, in code, a small window that runs the installer with the handed-off options and shows
 * its stage and progress. Once the window has loaded, StartAsync runs the update on a worker
 * thread. It then either shows the failure, or relaunches the app from the install directory and
 * closes after a short pause, or shows an exit button if the relaunch fails. Closing the window by
 * any route shuts down the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using A;
using App.Updates;

namespace Shell;

internal sealed class UpdateWindow : Window
{
    /// <summary>
    /// Parsed update options. InstallDir is also the directory the app is relaunched from.
    /// </summary>
    private readonly ApplyOptions handoff;
    private readonly TextBlock _title;
    private readonly TextBlock _stage;
    private readonly ProgressBar _progress;
    private readonly TextBlock _detail;
    private readonly Button _close;

    public UpdateWindow(ApplyOptions handoff)
    {
        this.handoff = handoff;
        Title = "卷宗匠 · 正在更新";
        Width = 460;
        Height = 208;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.ToolWindow;
        FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
        Background = Brushes.White;

        _title = new TextBlock
        {
            Text = "正在更新卷宗匠",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10),
        };
        _stage = new TextBlock
        {
            Text = "准备中…",
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x5f, 0x6d)),
            TextWrapping = TextWrapping.Wrap
        };
        _progress = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            Margin = new Thickness(0, 10, 0, 10),
            Foreground = new SolidColorBrush(Color.FromRgb(0x2f, 0x6b, 0xdd))
        };
        _detail = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8a, 0x92, 0x9e)),
            TextWrapping = TextWrapping.Wrap,
            Text = "更新期间请不要关闭这个窗口。"
        };
        // Hidden until an outcome needs the user to act. Its text and click handlers change with
        // that outcome.
        _close = new Button
        {
            Content = "关闭",
            Padding = new Thickness(18, 6, 18, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 22, 24, 20),
            Children = { _title, _stage, _progress, _detail, _close }
        };

        // Starting on Loaded lets the window appear before the update begins.
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Created on the UI thread, so each report is marshalled back to it. Percent is treated as
        // a fraction, so 0.42 sets the bar to 42 of 100.
        var progress = new Progress<ApplyProgress>(update =>
        {
            _stage.Text = update.Stage;
            _progress.Value = update.Percent * 100;
        });

        ApplyResult result;
        try
        {
            // Task.Run keeps any synchronous part of the installer off the UI thread. The default
            // token means the update cannot be cancelled.
            result = await Task.Run(() => UpdateInstaller.RunUpdateAsync(handoff, progress, default));
        }
        catch (Exception ex)
        {
            // A thrown exception becomes a failed result, so both kinds of failure take the same
            // path below.
            result = ApplyResult.Failed($"更新失败：{ex.Message}");
        }

        if (!result.Success)
        {
            FinishWithFailure(result.Message);
            return;
        }

        _progress.Value = 100;
        _stage.Text = $"已更新到 v{result.Version}，正在启动…";
        // The backup hint appears only when the installer reported a backup directory.
        _detail.Text = string.IsNullOrWhiteSpace(result.BackupDirectory)
            ? string.Empty
            : "旧版本已备份，启动失败时可从备份目录手动恢复。";
        // If the launch fails, the window stays open with an exit button and shows the installer's
        // error or a fallback hint.
        if (!UpdateInstaller.TryStartApplication(handoff.InstallDir, out string? launchError))
        {
            _title.Text = "更新完成，但自动启动失败";
            _stage.Text = launchError ?? "请手动打开程序目录里的 Pelnovo.exe。";
            _close.Content = "退出";
            _close.Visibility = Visibility.Visible;
            return;
        }

        // The pause lets the user read the success text before Close triggers the application
        // shutdown.
        await Task.Delay(1200);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Needed because the launcher set explicit shutdown mode; closing the window alone would
        // leave the process running.
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Resets the bar to 0, says the program files are unchanged, and turns the button into a way
    /// to start the existing version.
    /// </summary>
    private void FinishWithFailure(string message)
    {
        _title.Text = "更新没有完成";
        _stage.Text = message;
        _progress.Value = 0;
        _detail.Text = "程序文件已保持更新前的状态，可以照常使用。";
        _close.Content = "启动现有版本";
        _close.Visibility = Visibility.Visible;
        // Click already closes the window; this adds the launch attempt, which runs after the close
        // because handlers run in the order they were attached.
        _close.Click += OnLaunchClicked;
    }

    /// <summary>
    /// Starts the installed app from InstallDir, ignoring any launch error.
    /// </summary>
    private void OnLaunchClicked(object? sender, RoutedEventArgs e)
    {
        UpdateInstaller.TryStartApplication(handoff.InstallDir, out _);
        Close();
    }

}
