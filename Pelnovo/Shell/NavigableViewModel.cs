/*
 * Base for page view models: it keeps the navigator and offers empty NavigateIn and NavigateOut
 * hooks to override.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

public abstract class NavigableViewModel(INavigate navigate) : ObservableObject, INavigateIn, INavigateOut
{
    protected INavigate Navigate { get; } = navigate;

    public virtual void NavigateIn()
    {
    }

    public virtual void NavigateOut()
    {
    }
}
