/*
 * Declares the shell's UI service contracts (notifications, file dialogs, the vault dialog and
 * main-window control) and one implementation, WindowStateController, which forwards to a Window
 * handed to it after construction. Until AttachWindow runs, its commands do nothing and
 * IsMaximized reads false.
 */
using System.Windows;

namespace Shell;

/// <summary>提示与确认；MessageBoxService 实现。</summary>
public interface NotificationService
{
    void ShowInfo(string message, string? caption = null);

    void ShowWarning(string message, string? caption = null);

    void ShowError(string message, string? caption = null);

    bool AskQuestion(string message, string? caption = null);

    bool ConfirmDanger(string message, string? caption = null);
}

/// <summary>文件选择与保存对话框；WpfFileDialogService 实现。</summary>
public interface FileDialogService
{
    string DefaultOutputDirectory { get; }

    string? PickPdfFile(string title);

    IReadOnlyList<string> PickPdfFiles(string title);

    string? PickPdfOrImageFile(string title);

    string? PickDocumentFile(string title);

    string? PickFolder(string title);

    string? PickUpdatePackage(string title);

    string? SavePdfFile(string title, string suggestedFileName);

    string? SaveTextFile(string title, string suggestedFileName);
}

/// <summary>密码库对话框；PasswordVaultService 实现。</summary>
public interface VaultServiceBase
{
    /// <summary>显示密码库对话框，返回关闭时密码库是否已解锁。</summary>
    bool ShowUnlockDialog();
}

/// <summary>主窗口的最小化、最大化与关闭；WindowStateController 实现。</summary>
public interface WindowHostBase
{
    event EventHandler? StateChanged;

    bool IsMaximized { get; }

    void AttachWindow(Window window);

    void Minimize();

    void ToggleMaximize();

    void Close();
}

/// <summary>绑定主窗口之前的调用不做任何事。</summary>
public sealed class WindowStateController : WindowHostBase
{
    private Window? _window;

    public event EventHandler? StateChanged;

    /// <summary>
    /// With no window attached, the null-conditional yields null, which never equals Maximized, so
    /// the result is false.
    /// </summary>
    public bool IsMaximized => _window?.WindowState == WindowState.Maximized;

    public void AttachWindow(Window window)
    {
        _window = window;
        // Re-raises the window's own StateChanged with the controller as sender, so subscribers
        // can track maximize and restore without holding the Window.
        window.StateChanged += (s, e) => StateChanged?.Invoke(this, e);
    }

    public void Minimize()
    {
        if (_window is not null) _window.WindowState = WindowState.Minimized;
    }

    public void ToggleMaximize()
    {
        // Decides from IsMaximized: a maximized window returns to Normal, while a Normal or
        // Minimized one becomes Maximized.
        if (_window is not null) _window.WindowState = IsMaximized ? WindowState.Normal : WindowState.Maximized;
    }

    public void Close() => _window?.Close();
}
