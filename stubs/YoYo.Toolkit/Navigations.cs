// Stand-in for the outside WPF toolkit YoYo.Toolkit (no registry serves it): only the members the
// program calls, written from its callers.
using System.Windows;
using YoYo.Toolkit.Interfaces.Navigations;
using YoYo.Toolkit.Models.Navigations;

namespace YoYo.Toolkit.Interfaces.Navigations
{
    public interface INavigate
    {
        void GoTo(string key);
    }

    /// <summary>Resolves views and view models, and holds the view on show.</summary>
    public interface IGetService
    {
        object? GetService(Type t);

        FrameworkElement? GetView();

        void SetView(FrameworkElement view);
    }

    public interface INavigateIn
    {
        void NavigateIn();
    }

    public interface INavigateOut
    {
        void NavigateOut();
    }
}

namespace YoYo.Toolkit.Models.Navigations
{
    /// <summary>One navigation target: view key, view type, view-model type, title key.</summary>
    public class NavigateModel
    {
        public string ViewType { get; set; } = string.Empty;
        public Type Type { get; set; } = null!;
        public Type VMType { get; set; } = null!;
        public string Name { get; set; } = string.Empty;
    }
}

namespace YoYo.Toolkit.Navigations
{
    /// <summary>Navigator over the list its subclass builds in InitView.</summary>
    public abstract class BaseNavigation : INavigate
    {
        private readonly IGetService _getService;
        private object? _current;

        protected BaseNavigation(IGetService getService)
        {
            _getService = getService;
            InitView();
        }

        public abstract string NavigationName { get; }

        public abstract List<NavigateModel> Navigates { get; }

        public abstract void InitView();

        public abstract void LogWrite(string text);

        public abstract void LogWrite(string text, Exception ex);

        /// <summary>Shows the view whose key matches (case ignored); an unknown key is only logged.</summary>
        public void GoTo(string key)
        {
            var target = Navigates.FirstOrDefault(n => string.Equals(n.ViewType, key, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                LogWrite($"Unknown view key: {key}");
                return;
            }

            var view = (FrameworkElement)_getService.GetService(target.Type)!;
            var viewModel = _getService.GetService(target.VMType);
            if (view.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
            {
                view.DataContext = viewModel;
            }

            (_current as INavigateOut)?.NavigateOut();
            _current = viewModel;
            (viewModel as INavigateIn)?.NavigateIn();
            _getService.SetView(view);
        }
    }
}
