/*
 * Switches the page between five hosted view elements as the view model's selected view name
 * changes. Each switch either snaps or slides and fades, with the new view entering from the side
 * that matches its place in a fixed order. The app menu is rebuilt from the view model's command
 * states each time it opens, and the page also applies the view model's theme and gives it a
 * voice-channel confirmation dialog. Set ViewModel first and then call Load. _activeView,
 * _activeViewName and _transitionVersion are shared with the animation completion handlers, which
 * use them to spot stale transitions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// The host element currently shown. It is null until the first ShowView, so that first switch
    /// never animates.
    /// </summary>
    private FrameworkElement? _activeView;
    /// <summary>
    /// The name last shown, used as the "from" side when working out slide direction. Several names
    /// can map to the same placeholder host.
    /// </summary>
    private string _activeViewName = "home";
    /// <summary>
    /// Set by the Loaded handler. Switches raised by property changes animate only after this is
    /// set.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Raised once per animated switch, so an entering animation's completion can tell whether a
    /// newer switch has replaced it.
    /// </summary>
    private int _transitionVersion;

    public MainPage()
    {
        InitializeComponent();
        Loaded += OnPageLoaded;
    }

    public MainViewModel? ViewModel
    {
        get => DataContext as MainViewModel;
        set
        {
            DataContext = value;
            if (value is not null)
            {
                // Lets the view model ask the page for a confirmation dialog when joining a voice
                // channel while already in another.
                value.ConfirmVoiceChannelSwitchAsync = ConfirmVoiceChannelSwitchAsync;
            }
        }
    }

    /// <summary>
    /// Does nothing without a view model. It awaits initialization before subscribing, so property
    /// changes raised during InitializeAsync are not handled; theme and view are applied once
    /// afterwards instead.
    /// </summary>
    public async void Load()
    {
        if (ViewModel is not null)
        {
            await ViewModel.InitializeAsync();
            UpdateTheme();
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ShowView(ViewModel.SelectedViewName, animate: false);
        }
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        if (ViewModel is not null)
        {
            // Load and Loaded can finish in either order and both show the view without animation.
            // Whichever comes second hits the same-element check in ShowView and only updates the
            // name.
            ShowView(ViewModel.SelectedViewName, animate: false);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (args.PropertyName == nameof(MainViewModel.IsDarkTheme))
        {
            UpdateTheme();
            return;
        }

        if (args.PropertyName == nameof(MainViewModel.SelectedViewName))
        {
            ShowView(ViewModel.SelectedViewName, animate: _isLoaded);
        }
    }

    /// <summary>
    /// Menu state is read fresh on each opening rather than bound. With no view model, every `?. ==
    /// true` test yields false, so all command items are disabled and the fallback texts are shown.
    /// </summary>
    private void OnAppMenuFlyoutOpening(object sender, object e)
    {
        var viewModel = ViewModel;
        var isLoggedIn = viewModel?.IsLoggedIn == true;
        LogoutMenuItemButton.IsEnabled = viewModel?.LogoutCommand.CanExecute(null) == true;
        CheckUpdateMenuItemButton.IsEnabled = viewModel?.CheckForUpdatesCommand.CanExecute(null) == true;
        CheckUpdateMenuItemText.Text = viewModel?.UpdateMenuText ?? "检查更新";
        InstallUpdateMenuItemButton.Visibility = viewModel?.HasAvailableUpdate == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        InstallUpdateMenuItemButton.IsEnabled = viewModel?.InstallUpdateCommand.CanExecute(null) == true;
        // A logged-in user with a null DisplayName falls back to the generic logged-in label.
        AppMenuAccountText.Text = isLoggedIn
            ? viewModel?.DisplayName ?? "已登录"
            : "未登录";
        AppMenuStateText.Text = isLoggedIn ? "账号与应用操作" : "登录后可使用账号操作";
        LoginMenuItemButton.Visibility = isLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        LoginMenuItemButton.IsEnabled = viewModel?.OpenLoginCommand.CanExecute(null) == true;
        ThemeMenuItemIcon.Glyph = viewModel?.ThemeIcon ?? "\uE706";
        ThemeMenuItemText.Text = viewModel?.ThemeName ?? "日间模式";
    }

    private void OnLoginMenuItemClick(object sender, RoutedEventArgs e) => RunMenuCommand(ViewModel?.OpenLoginCommand);

    private void OnThemeMenuItemClick(object sender, RoutedEventArgs e) => RunMenuCommand(ViewModel?.ToggleThemeCommand);

    private void OnSettingsMenuItemClick(object sender, RoutedEventArgs e) => RunMenuCommand(ViewModel?.SettingsCommand);

    /// <summary>
    /// Runs the command only if it can execute, and hides the flyout either way, so a disabled or
    /// missing command still closes the menu.
    /// </summary>
    private void RunMenuCommand(RelayCommand? command)
    {
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }

        AppMenuFlyout.Hide();
    }

    private void OnLogoutMenuItemClick(object sender, RoutedEventArgs e)
    {
        var logoutCommand = ViewModel?.LogoutCommand;
        if (logoutCommand?.CanExecute(null) == true)
        {
            logoutCommand.Execute(null);
        }

        AppMenuFlyout.Hide();
    }

    private void OnCheckUpdateMenuItemClick(object sender, RoutedEventArgs e)
    {
        var checkCommand = ViewModel?.CheckForUpdatesCommand;
        if (checkCommand?.CanExecute(null) == true)
        {
            checkCommand.Execute(null);
        }

        AppMenuFlyout.Hide();
    }

    private void OnInstallUpdateMenuItemClick(object sender, RoutedEventArgs e)
    {
        var installCommand = ViewModel?.InstallUpdateCommand;
        if (installCommand?.CanExecute(null) == true)
        {
            installCommand.Execute(null);
        }

        AppMenuFlyout.Hide();
    }

    /// <summary>
    /// Unknown names still resolve to the placeholder host, so the early return only guards against
    /// a null host element.
    /// </summary>
    private void ShowView(string viewName, bool animate)
    {
        var view = GetViewForName(viewName);
        if (view is null)
        {
            return;
        }

        // For example, "market" followed by "settings" both map to the placeholder host. Nothing
        // moves, but the name is kept so the next direction is worked out from "settings".
        if (ReferenceEquals(_activeView, view))
        {
            _activeViewName = viewName;
            return;
        }

        if (_activeView is null || !animate)
        {
            foreach (var item in GetAllViews())
            {
                item.Opacity = ReferenceEquals(item, view) ? 1 : 0;
                item.Visibility = ReferenceEquals(item, view) ? Visibility.Visible : Visibility.Collapsed;
                // Clears any slide offset left behind by an interrupted animation.
                EnsureTranslateTransform(item).X = 0;
            }

            _activeView = view;
            _activeViewName = viewName;
            return;
        }

        var leavingView = _activeView;
        // For example, going from "im" (order 1) to "messages" (order 3) gives 1: the new view
        // starts 28 to the right and the old one slides 18 to the left. Going from "profile" to
        // "home" gives -1.
        var direction = GetNavigationDirection(_activeViewName, viewName);
        var version = ++_transitionVersion;

        // The new view is recorded as active before any animation starts, so the completion
        // handlers compare against the latest state.
        _activeView = view;
        _activeViewName = viewName;
        PrepareEnteringView(view, direction);
        AnimateLeavingView(leavingView, direction);
        AnimateEnteringView(view, version);
    }

    private void UpdateTheme()
    {
        RequestedTheme = ViewModel?.IsDarkTheme == true
            ? ElementTheme.Dark
            : ElementTheme.Light;
    }

    private FrameworkElement? GetViewForName(string viewName)
    {
        return viewName switch
        {
            "home" => HomeViewHost,
            "im" => ImViewHost,
            "messages" => NotificationsViewHost,
            "profile" => PersonalCenterViewHost,
            _ => PlaceholderViewHost
        };
    }

    private IEnumerable<FrameworkElement> GetAllViews()
    {
        yield return HomeViewHost;
        yield return ImViewHost;
        yield return NotificationsViewHost;
        yield return PersonalCenterViewHost;
        yield return PlaceholderViewHost;
    }

    private static int GetNavigationDirection(string from, string to)
    {
        // Equal order counts as forward. For example, two unknown names both rank 5, giving 1.
        return ViewOrder(to) >= ViewOrder(from) ? 1 : -1;
    }

    private static int ViewOrder(string viewName)
    {
        return viewName switch
        {
            "home" => 0,
            "im" => 1,
            "market" => 2,
            "messages" => 3,
            "profile" => 4,
            _ => 5
        };
    }

    /// <summary>
    /// Reuses an existing TranslateTransform. Any other kind of RenderTransform on the element is
    /// replaced.
    /// </summary>
    private static TranslateTransform EnsureTranslateTransform(UIElement element)
    {
        if (element.RenderTransform is TranslateTransform transform)
        {
            return transform;
        }

        transform = new TranslateTransform();
        element.RenderTransform = transform;
        return transform;
    }

    private static void PrepareEnteringView(FrameworkElement view, int direction)
    {
        view.Visibility = Visibility.Visible;
        view.Opacity = 0;
        EnsureTranslateTransform(view).X = direction * 28;
        // Z-index 2 keeps the entering view above the leaving one (1). It drops back to 0 once the
        // entering animation completes.
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(view, 2);
    }

    private void AnimateLeavingView(FrameworkElement view, int direction)
    {
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(view, 1);
        var transform = EnsureTranslateTransform(view);
        var storyboard = new Storyboard();
        // The fade (140 ms) ends slightly before the slide (160 ms), and both are shorter than the
        // entering animations.
        AddDoubleAnimation(storyboard, view, "Opacity", 0, TimeSpan.FromMilliseconds(140));
        AddDoubleAnimation(storyboard, transform, "X", -direction * 18, TimeSpan.FromMilliseconds(160), enableEase: true);
        storyboard.Completed += (_, _) =>
        {
            // A view that has left is collapsed even when a newer transition has started since,
            // so it cannot stay over later views. The identity check stops it from collapsing a
            // view that has just been navigated back to and is active again.
            if (ReferenceEquals(_activeView, view))
            {
                return;
            }

            view.Visibility = Visibility.Collapsed;
            view.Opacity = 0;
            transform.X = 0;
        };
        storyboard.Begin();
    }

    private void AnimateEnteringView(FrameworkElement view, int version)
    {
        var transform = EnsureTranslateTransform(view);
        var storyboard = new Storyboard();
        AddDoubleAnimation(storyboard, view, "Opacity", 1, TimeSpan.FromMilliseconds(210));
        AddDoubleAnimation(storyboard, transform, "X", 0, TimeSpan.FromMilliseconds(240), enableEase: true);
        storyboard.Completed += (_, _) =>
        {
            // Skips the clean-up if a newer switch has started or this view is no longer active,
            // so a stale completion cannot pin a view that is leaving.
            if (version != _transitionVersion || !ReferenceEquals(_activeView, view))
            {
                return;
            }

            view.Opacity = 1;
            transform.X = 0;
            Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(view, 0);
        };
        storyboard.Begin();
    }

    private async Task<bool> ConfirmVoiceChannelSwitchAsync(VoiceChannelDetail active, VoiceChannel target)
    {
        // Without a XamlRoot the dialog cannot be shown, so the switch is allowed without asking.
        if (XamlRoot is null)
        {
            return true;
        }

        // Falls back to the channel's own name, or to a generic label when that is blank, if there
        // is no view model or formatting returns null.
        var activeLocation = ViewModel?.FormatVoiceChannelLocation(active) ?? (string.IsNullOrWhiteSpace(active.Name) ? "当前语音频道" : active.Name);
        var targetLocation = ViewModel?.FormatVoiceChannelLocation(target) ?? (string.IsNullOrWhiteSpace(target.Name) ? "新语音频道" : target.Name);

        // Close is the default button, so pressing Enter cancels. Only the primary button returns
        // true; dismissing any other way returns false.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "切换语音频道",
            Content = new TextBlock
            {
                Text = $"你当前正在「{activeLocation}」中。加入「{targetLocation}」会自动退出之前所在的频道。",
                TextWrapping = TextWrapping.WrapWholeWords
            },
            PrimaryButtonText = "继续加入",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    private static void AddDoubleAnimation(
        Storyboard storyboard,
        DependencyObject target,
        string property,
        double to,
        TimeSpan duration,
        bool enableEase = false)
    {
        // EnableDependentAnimation lets the animation run even if the target property would
        // otherwise count as a dependent animation, which does not run by default.
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = duration,
            EnableDependentAnimation = true
        };

        if (enableEase)
        {
            // Only the slide animations pass enableEase. The ease-out makes them decelerate as
            // they settle.
            animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        }

        Storyboard.SetTarget(animation, target);
        // The property name is resolved against the target object, for example "X" on a
        // TranslateTransform or "Opacity" on the view.
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }
}
