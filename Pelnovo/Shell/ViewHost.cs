/*
 * Service lookup for navigation backed by an IServiceProvider, plus the current view. SetView
 * stores the view before raising ViewChanged, so handlers can also read it through GetView, which
 * returns null until the first SetView.
 */
using System.Windows;
using YoYo.Toolkit.Interfaces.Navigations;

namespace Shell;

public sealed class ViewHost : IGetService
{
    private readonly IServiceProvider _services;
    private FrameworkElement? _view;

    public ViewHost(IServiceProvider services)
    {
        _services = services;
    }

    public event Action<FrameworkElement>? ViewChanged;

    public object? GetService(Type t)
    {
        // A null type returns null without querying the provider.
        return t == null ? null : _services.GetService(t);
    }

    public FrameworkElement? GetView()
    {
        return _view;
    }

    public void SetView(FrameworkElement view)
    {
        _view = view;
        ViewChanged?.Invoke(view);
    }
}
