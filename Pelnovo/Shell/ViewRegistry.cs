/*
 * Finds views by reflection: each type in this assembly that itself carries
 * NavigationItemAttribute becomes a registration, ordered by the attribute's Order. RegisterViews
 * adds each view and its view model as DI singletons, and MainNavigation builds its routes and
 * menu from the same list. Each call rescans the assembly.
 */
using System.Reflection;
using Pelnovo.Models.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace Shell;

internal static class ViewRegistry
{
    internal static IReadOnlyList<ViewRegistration> GetRegistrations()
    {
        return GetLoadableTypes(typeof(ViewRegistry).Assembly)
            .Select(type => new
            {
                Type = type,
                Declaration = type.GetCustomAttribute<NavigationItemAttribute>(false)
            })
            .Where(pair => pair.Declaration is not null)
            .Select(pair => new ViewRegistration(pair.Type, pair.Declaration!, pair.Declaration!.ToNavItemModel()))
            .OrderBy(registration => registration.Declaration.Order)
            .ToList();
    }

    internal static void RegisterViews(IServiceCollection services)
    {
        foreach (var registration in GetRegistrations())
        {
            // As singletons, every resolution of a view or view model type yields one shared
            // instance.
            services.AddSingleton(registration.ViewType);
            services.AddSingleton(registration.Declaration.ViewModelType);
        }
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // If some types fail to load, the ones that did load are still scanned. The slots for
            // failed types are null and are dropped.
            return ex.Types.Where(type => type is not null).Cast<Type>();
        }
    }

    internal readonly record struct ViewRegistration(Type ViewType, NavigationItemAttribute Declaration, NavItemModel MenuItem);
}
