using CommunityToolkit.Mvvm.DependencyInjection;

namespace Pelnovo;

public partial class MainWindow
{
    public MainWindow()
    {
        // Dependencies are not taken here; the window is built by the container and shown by App.
        InitializeComponent();
        // The shell opens its first page once the window is loaded.
        Loaded += (_, _) => ((Shell.ShellViewModel)DataContext).LoadedCommand.Execute(null);
    }
}
