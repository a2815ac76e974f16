/*
 * Code-behind for a private-message composer control; each handler does nothing but forward its
 * key press or button click to one shared ImMessageComposerBehavior, which holds the composing
 * logic.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI.Controls;

public sealed partial class PrivateMessageComposer : UserControl
{
    private readonly ImMessageComposerBehavior _composer;

    public PrivateMessageComposer()
    {
        InitializeComponent();
        // Built after InitializeComponent so StickerPanel already exists; the lambda reads
        // DataContext on every call, so a context set later is still seen, and anything other than
        // a MainViewModel gives null.
        _composer = new ImMessageComposerBehavior(StickerPanel, () => DataContext as MainViewModel);
    }

    private void OnMessageInputPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        _composer.OnMessageInputPreviewKeyDown(sender, e);
    }

    private void OnStickerButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _composer.OnStickerButtonClick();
    }

    private async void OnImageButtonClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await _composer.OnImageButtonClickAsync();
    }
}
