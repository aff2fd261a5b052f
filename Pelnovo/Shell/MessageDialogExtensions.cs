/*
 * Wires a dialog to its view model: a close request stores the result on the dialog before closing
 * it, so readers see it.
 */
using YoYo.Toolkit.Notifies;

namespace Shell;

/// <summary>把对话框视图模型接到消息窗口：按钮结果记到窗口上并关闭窗口。</summary>
internal static class MessageDialogExtensions
{
    public static void BindMessageDialog(BaseMessageDialog dialog, CloseableViewModel viewModel)
    {
        dialog.DataContext = viewModel;
        viewModel.RequestClose = result =>
        {
            dialog.Result = result;
            dialog.Close();
        };
    }
}
