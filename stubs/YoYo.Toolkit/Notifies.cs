// Stand-in for the outside WPF toolkit YoYo.Toolkit (no registry serves it): only the members the
// program calls, written from its callers.
using System.Windows;

namespace YoYo.Toolkit.Notifies;

/// <summary>Modal message box shown through the dialog class registered with Init.</summary>
public class TMessageBox
{
    private static Type? _dialogType;

    /// <summary>The two spellings of a level are the same level.</summary>
    public enum MessageLevel
    {
        Information,
        Warn,
        Warning = Warn,
        Critical,
        Error = Critical,
        YesNo,
        Question = YesNo,
        YesNoWithCaution,
        Attention = YesNoWithCaution,
        YesNoCancel,
    }

    public enum TMessageBoxResult
    {
        Close,
        Yes,
        No,
        Cancel,
        Ok,
    }

    public static void Init(Type dialogType) => _dialogType = dialogType;

    /// <summary>Shows the dialog modally (UI thread) and returns what it recorded; Close when nothing.</summary>
    public static TMessageBoxResult ShowMsg(string caption, string message, MessageLevel level)
    {
        var dialog = (BaseMessageDialog)Activator.CreateInstance(_dialogType!, caption, message, level)!;
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is { IsVisible: true })
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
        return dialog.Result;
    }
}

/// <summary>Base window of the registered message dialog; holds the result it closes with.</summary>
public class BaseMessageDialog : Window
{
    public TMessageBox.TMessageBoxResult Result { get; set; } = TMessageBox.TMessageBoxResult.Close;
}
