/*
 * Hosts the message list and hands its ListView, dispatcher queue and a view-model getter to
 * ImMessageListBehavior, keeping the behavior's view model in step with DataContext.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.Services;
using Rennofen.WinUI.ViewModels;
using Windows.System;

namespace Rennofen.WinUI.Controls;

public sealed partial class ImMessagesList : UserControl
{
    private readonly ImMessageListBehavior _messages;

    public ImMessagesList()
    {
        InitializeComponent();
        // The lambda reads DataContext on each call, so the behavior gets the current view model,
        // not the one present at construction.
        _messages = new ImMessageListBehavior(
            MessagesListView,
            DispatcherQueue,
            () => DataContext as MainViewModel);

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // A non-MainViewModel DataContext passes null.
        _messages.SetViewModel(args.NewValue as MainViewModel);
    }

    private void OnMessagesListViewLoaded(object sender, RoutedEventArgs e)
    {
        // The view model is set again right before OnLoaded, so the behavior holds the current
        // DataContext when loading.
        _messages.SetViewModel(DataContext as MainViewModel);
        _messages.OnLoaded();
    }
}
