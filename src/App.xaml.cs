/*
 * Builds one service provider in the constructor, then resolves the main window from it at launch
 * and publishes it through MainWindowInstance. Most services are app-lifetime singletons, while
 * windows and their view models are transient. Two container delegates let other components open
 * the login overlay or a content detail window without referencing those window types. Startup
 * failures and unhandled exceptions are logged to a file under local application data.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Rennofen.WinUI.Services;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI;

public partial class App : Application
{
    private readonly ServiceProvider _serviceProvider;
    private Window? _window;

    public static Window? MainWindowInstance { get; private set; }

    public App()
    {
        InitializeComponent();
        // Subscribed before the services are built, so failures during the rest of startup still
        // reach the log.
        UnhandledException += OnUnhandledException;
        _serviceProvider = BuildServices();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            _window = _serviceProvider.GetRequiredService<MainWindow>();
            // Stored statically so the login-overlay delegate registered in BuildServices can
            // reach the window; until this line runs, that delegate does nothing.
            MainWindowInstance = _window;
            _window.Activate();
        }
        catch (Exception ex)
        {
            WriteStartupLog(ex);
            // Rethrown after logging, so a failed launch still ends instead of running on without
            // a window.
            throw;
        }
    }

    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Only logs; Handled is left unset, so the exception keeps its normal outcome.
        WriteStartupLog(e.Exception);
    }

    private static void WriteStartupLog(Exception ex)
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RennoFen",
                "WinUI");
            Directory.CreateDirectory(root);
            // WriteAllText replaces the file each time, so it keeps only the most recent exception
            // and its timestamp.
            File.WriteAllText(
                Path.Combine(root, "startup.log"),
                $"{DateTimeOffset.Now:O}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch
        {
            // Startup logging must never hide the original exception.
        }
    }

    private static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddHttpClient();
        services.AddSingleton(new RennofenClientOptions());
        services.AddSingleton<IRennofenApiClient, RennofenApiClient>();
        services.AddSingleton<IMediaUrlResolver, MediaUrlResolver>();
        services.AddSingleton<ISecureSessionStore, SecureSessionStore>();
        services.AddSingleton<IAuthApiClient, AuthApiClient>();
        services.AddSingleton<IUserSessionService, UserSessionService>();
        services.AddSingleton<IContentFeedService, ContentFeedService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IImService, ImService>();
        services.AddSingleton<IImCacheService, ImCacheService>();
        services.AddSingleton<IBrowsingCenterCacheService, BrowsingCenterCacheService>();
        services.AddSingleton<IAppUpdateService, AppUpdateService>();
        services.AddSingleton<IImRealtimeService, ImRealtimeService>();
        services.AddSingleton<IVoiceService, VoiceService>();
        services.AddSingleton<IVoiceRealtimeService, VoiceRealtimeService>();
        services.AddSingleton<IVoiceAudioDeviceService, VoiceAudioDeviceService>();
        services.AddTransient<LoginWindowViewModel>();
        services.AddTransient<ContentDetailWindowViewModel>();
        // Transient, so each call of the detail delegate below builds a new window with its own
        // transient view model.
        services.AddTransient<ContentDetailWindow>();
        services.AddSingleton<Action>(provider => () =>
        {
            if (MainWindowInstance is MainWindow mainWindow)
            {
                mainWindow.ShowLoginOverlay();
            }
        });
        services.AddSingleton<Action<Models.TimelineItem>>(provider => item =>
        {
            var window = provider.GetRequiredService<ContentDetailWindow>();
            window.Load(item);
            window.Activate();
        });
        services.AddSingleton<MainViewModel>();
        services.AddTransient<MainWindow>();
        return services.BuildServiceProvider();
    }
}
