/*
 * Base for dialog view models: the host sets RequestClose, and Close(result) forwards a result to
 * it, doing nothing while unset.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using static YoYo.Toolkit.Notifies.TMessageBox;

namespace Shell;

public abstract class CloseableViewModel : ObservableObject
{
    internal Action<TMessageBoxResult>? RequestClose { get; set; }

    public virtual void Close()
    {
    }

    protected void Close(TMessageBoxResult result = TMessageBoxResult.Ok) => RequestClose?.Invoke(result);
}
