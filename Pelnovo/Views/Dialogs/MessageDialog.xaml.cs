/*
 * Dialog type handed to TMessageBox at startup; the second constructor loads the XAML, then binds
 * a view model built from caption, message and level.
 */
using Shell;
using YoYo.Toolkit.Notifies;

namespace Pelnovo.Views.Dialogs;

public partial class MessageDialog : BaseMessageDialog
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    public MessageDialog(string caption, string message, TMessageBox.MessageLevel level)
        : this()
    {
        MessageDialogExtensions.BindMessageDialog(this, new MessageDialogViewModel(caption, message, level));
    }
}
