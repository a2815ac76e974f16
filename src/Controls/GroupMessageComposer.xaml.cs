/*
 * Forwards the message box's key presses and the sticker and image button clicks to one
 * ImMessageComposerBehavior, which gets the sticker panel and reads the MainViewModel from
 * DataContext through a delegate, so a DataContext set later is still seen.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Rennofen.WinUI.Controls;

public sealed partial class GroupMessageComposer : UserControl
{
    private readonly ImMessageComposerBehavior _composer;

    public GroupMessageComposer()
    {
        InitializeComponent();

        // StickerPanel is created by InitializeComponent, so the behavior has to be built after
        // that call.
        _composer = new ImMessageComposerBehavior(
            StickerPanel,
            () => DataContext as MainViewModel);
    }

    private void OnMessageInputPreviewKeyDown(object sender, KeyRoutedEventArgs e) =>
        _composer.OnMessageInputPreviewKeyDown(sender, e);

    private void OnStickerButtonClick(object sender, RoutedEventArgs e) =>
        _composer.OnStickerButtonClick();

    private async void OnImageButtonClick(object sender, RoutedEventArgs e) =>
        await _composer.OnImageButtonClickAsync();
}
