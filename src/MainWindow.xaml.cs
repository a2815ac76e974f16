using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI;

/// <summary>
/// Hosts MainPage and, above it, the login overlay. The page loads on the first activation, once
/// App.MainWindowInstance is set, because the view model takes its dispatcher from this window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly IServiceProvider _services;
    private LoginWindowViewModel? _loginViewModel;
    private bool _loaded;
    private bool _closing;
    private bool _shutDown;

    public MainWindow(MainViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        MainPageHost.ViewModel = viewModel;
        Activated += OnActivated;
        Closed += OnClosed;
    }

    /// <summary>
    /// Shows the login view with a new view model, built here on the UI thread as it requires.
    /// </summary>
    public void ShowLoginOverlay()
    {
        if (_loginViewModel is not null)
        {
            return;
        }

        _loginViewModel = _services.GetRequiredService<LoginWindowViewModel>();
        _loginViewModel.LoginSucceeded += OnLoginSucceeded;
        LoginViewHost.DataContext = _loginViewModel;
        LoginOverlay.RequestedTheme = MainPageHost.RequestedTheme;
        LoginOverlay.Visibility = Visibility.Visible;
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        MainPageHost.Load();
    }

    private void OnLoginSucceeded(object? sender, EventArgs e) => HideLoginOverlay();

    private void OnCloseLoginClick(object sender, RoutedEventArgs e) => HideLoginOverlay();

    /// <summary>
    /// Stops the QR polling and the code timers of the login view model before dropping it.
    /// </summary>
    private void HideLoginOverlay()
    {
        if (_loginViewModel is null)
        {
            return;
        }

        _loginViewModel.LoginSucceeded -= OnLoginSucceeded;
        _loginViewModel.StopQrLogin();
        _loginViewModel.Dispose();
        _loginViewModel = null;
        LoginViewHost.DataContext = null;
        LoginOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The first close is held until the view model has left voice and stopped both hubs; the
    /// window then closes for real.
    /// </summary>
    private async void OnClosed(object sender, WindowEventArgs args)
    {
        if (_shutDown)
        {
            return;
        }

        args.Handled = true;
        if (_closing)
        {
            return;
        }

        _closing = true;
        HideLoginOverlay();
        await _viewModel.ShutdownAsync();
        _shutDown = true;
        Close();
    }
}
