/*
 * Holds the name that MainNavigation reports as its NavigationName.
 */
namespace Pelnovo.Navigation;

public static class MainNavigationNames
{
    public const string Main = "Main";
}
