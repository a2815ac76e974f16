/*
 * Builds a fresh pop-up menu under the clicked button on each click, listing the main view model's
 * voice input or output devices; choosing an entry runs that list's select command with the device
 * as its parameter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Rennofen.WinUI.Services;
using Rennofen.WinUI.ViewModels;
using System.Collections.Generic;
using System.Windows.Input;

namespace Rennofen.WinUI.Controls;

public sealed partial class GroupVoiceChannelPanel : UserControl
{
    public GroupVoiceChannelPanel()
    {
        InitializeComponent();
    }

    private void OnInputDeviceButtonClick(object sender, RoutedEventArgs e)
    {
        // The click is ignored unless the sender can anchor a flyout and the DataContext is a
        // MainViewModel.
        if (sender is not FrameworkElement anchor
            || DataContext is not MainViewModel viewModel)
        {
            return;
        }

        ShowDeviceFlyout(anchor, viewModel.VoiceInputDevices, viewModel.SelectVoiceInputDeviceCommand);
    }

    private void OnOutputDeviceButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor
            || DataContext is not MainViewModel viewModel)
        {
            return;
        }

        ShowDeviceFlyout(anchor, viewModel.VoiceOutputDevices, viewModel.SelectVoiceOutputDeviceCommand);
    }

    private static void ShowDeviceFlyout(
        FrameworkElement anchor,
        IReadOnlyCollection<VoiceAudioDeviceOption> devices,
        ICommand? selectCommand)
    {
        var flyout = new MenuFlyout();
        // An empty list gets one disabled placeholder item, so the menu still opens instead of
        // showing nothing.
        if (devices.Count == 0)
        {
            flyout.Items.Add(new MenuFlyoutItem
            {
                Text = "未检测到可用设备",
                IsEnabled = false
            });
        }
        else
        {
            foreach (var device in devices)
            {
                // Every item shares one command, and the per-item device parameter tells it which
                // device was picked.
                flyout.Items.Add(new MenuFlyoutItem
                {
                    Text = device.DisplayName,
                    Command = selectCommand,
                    CommandParameter = device
                });
            }
        }

        flyout.ShowAt(anchor);
    }
}
