using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI.Controls;

/// <summary>
/// The sign-in view over LoginWindowViewModel. Everything is bound except the two password boxes,
/// which hand their text to the view model here.
/// </summary>
public sealed partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // A new overlay starts with empty password boxes.
        PasswordInput.Password = string.Empty;
        RegisterPasswordInput.Password = string.Empty;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginWindowViewModel viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }

    private void OnRegisterPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginWindowViewModel viewModel)
        {
            viewModel.RegisterPassword = RegisterPasswordInput.Password;
        }
    }
}
