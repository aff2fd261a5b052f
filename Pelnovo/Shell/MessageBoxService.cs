using YoYo.Toolkit.Notifies;

namespace Shell;

public sealed class MessageBoxService : NotificationService
{
    public void ShowInfo(string message, string? caption = null) =>
        Show(caption, message, TMessageBox.MessageLevel.Information);

    public void ShowWarning(string message, string? caption = null) =>
        Show(caption, message, TMessageBox.MessageLevel.Warning);

    public void ShowError(string message, string? caption = null) =>
        Show(caption, message, TMessageBox.MessageLevel.Error);

    /// <summary>
    /// True only for a Yes result (the dialog's primary button); any other result, such as
    /// closing the box, counts as No.
    /// </summary>
    public bool AskQuestion(string message, string? caption = null) =>
        Show(caption, message, TMessageBox.MessageLevel.Question) ==
        TMessageBox.TMessageBoxResult.Yes;

    /// <summary>
    /// Same as AskQuestion but with the Attention level; only Yes confirms.
    /// </summary>
    public bool ConfirmDanger(string message, string? caption = null) =>
        Show(caption, message, TMessageBox.MessageLevel.Attention) ==
        TMessageBox.TMessageBoxResult.Yes;

    private static TMessageBox.TMessageBoxResult Show(
        string? caption,
        string message,
        TMessageBox.MessageLevel level)
    {
        // A null caption is passed as an empty string.
        return TMessageBox.ShowMsg(caption ?? string.Empty, message, level);
    }
}
