/*
 * Sets up the dependency-injection container when the App object is constructed. On startup it
 * resolves services from that container to write a log line, set up message dialogs, apply the
 * saved theme and language, and show the main window. On exit it saves the theme and language back
 * to settings. Every service is registered as a singleton, in five groups, and each interface
 * registered through a lambda that resolves a concrete type shares that type's single instance.
 * The container must be configured in the constructor, because OnStartup and OnExit resolve
 * services from it.
 */
using System;
using System.Windows;
using A;
using App.Invoices;
using App.Updates;
using Pelnovo.Domain;
using Pelnovo.Models;
using Pelnovo.Support;
using Pelnovo.Views.Dialogs;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Shell;
using YoYo.Toolkit.Interfaces.Navigations;
using YoYo.Toolkit.Notifies;

namespace Pelnovo;

public partial class App : System.Windows.Application
{
    public App()
    {
        // Runs before OnStartup, so every GetRequiredService call below finds the configured
        // provider.
        Ioc.Default.ConfigureServices(BuildServiceProvider());
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        GlobalExceptionHandler.RegisterDispatcherHandler();

        // Resolving the logger here also creates the DiagnosticLogger singleton, so later resolves share
        // this instance.
        var logger = Ioc.Default.GetRequiredService<ILogger>();
        logger.Info(
            $"[启动] v{AppVersion()} | Windows {Environment.OSVersion.Version} | " +
            (Environment.Is64BitProcess ? "x64" : "x86"));

        TMessageBox.Init(typeof(MessageDialog));

        var prefs = Ioc.Default.GetRequiredService<AppSettings>();
        // Theme and language come from the loaded settings and are applied before the main window
        // is resolved and shown.
        ThemeManager.ApplyTheme(ThemeManager.ParseTheme(prefs.Theme));
        Shell.Localization.ApplyLanguage(Shell.Localization.ParseLanguage(prefs.Language));

        var mainWindow = Ioc.Default.GetRequiredService<MainWindow>();
        // The window host receives the window before it becomes Application.MainWindow and is
        // shown.
        Ioc.Default.GetRequiredService<WindowHostBase>().AttachWindow(mainWindow);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        var prefs = Ioc.Default.GetRequiredService<AppSettings>();
        // Writes the current theme and language into the same AppSettings singleton read at
        // startup, so the next start restores them.
        prefs.Theme = ThemeManager.Current.ToString();
        prefs.Language = Shell.Localization.GetCultureName(Shell.Localization.Current);
        prefs.Save();
        Ioc.Default.GetRequiredService<ILogger>().Info("[退出] 正常关闭");
        base.OnExit(e);
    }

    private static string AppVersion()
    {
        var version = typeof(App).Assembly.GetName().Version;
        return version is null ? "未知" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static IServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        RegisterInfrastructure(services);
        RegisterApplication(services);
        RegisterUiServices(services);
        RegisterNavigation(services);
        RegisterViews(services);

        return services.BuildServiceProvider();
    }

    private static void RegisterInfrastructure(IServiceCollection services)
    {
        services.AddSingleton<IPdfEngine, PdfSharpEngine>();
        services.AddSingleton<OcrService>();
        // Forwards IEngineStatus to the OcrService singleton, so both resolve to one object
        // instead of two.
        services.AddSingleton<IEngineStatus>(sp => sp.GetRequiredService<OcrService>());
        services.AddSingleton<ILicenseStore, LicenseStore>();
        services.AddSingleton<StoreClient>();
        services.AddSingleton<IFeedbackClient, FeedbackClient>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<ILogger, DiagnosticLogger>();
        services.AddSingleton<IDiagnosticsExporter, DiagnosticsExporter>();
        services.AddSingleton<IVaultStore, VaultFileStore>();
        services.AddSingleton<ICryptoService, KeyCipher>();
    }

    private static void RegisterApplication(IServiceCollection services)
    {
        services.AddSingleton<MachineCodeProvider>();
        services.AddSingleton<LicenseCodeValidator>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IPdfService, PdfService>();
        services.AddSingleton<IVaultService, VaultService>();
    }

    private static void RegisterUiServices(IServiceCollection services)
    {
        // AppSettings.Load runs once, on first resolve, and every later resolve shares that
        // instance.
        services.AddSingleton(_ => AppSettings.Load());
        services.AddSingleton<IRecentFilesStore, JsonRecentFilesStore>();
        services.AddSingleton<FileDialogService, WpfFileDialogService>();
        services.AddSingleton<NotificationService, MessageBoxService>();
        services.AddSingleton<WindowHostBase, WindowStateController>();
        services.AddSingleton<VaultServiceBase, PasswordVaultService>();
        services.AddSingleton<LicenseViewModel>();
    }

    private static void RegisterNavigation(IServiceCollection services)
    {
        services.AddSingleton<ViewHost>();
        // Same forwarding pattern: IGetService and INavigate resolve to the ViewHost and
        // MainNavigation singletons.
        services.AddSingleton<IGetService>(sp => sp.GetRequiredService<ViewHost>());
        services.AddSingleton<MainNavigation>();
        services.AddSingleton<INavigate>(sp => sp.GetRequiredService<MainNavigation>());
    }

    private static void RegisterViews(IServiceCollection services)
    {
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
        ViewRegistry.RegisterViews(services);
    }
}
