/*
 * Routes the message input's key presses and the sticker and image buttons of an instant-message
 * composer to commands on a view model that is fetched through a delegate on every event. Enter
 * without Shift sends the text, the sticker button toggles a panel and loads stickers only as it
 * opens, and the image button hides that panel, opens a picture picker and sends the chosen file's
 * path. Each handler returns without effect when no view model is available.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Rennofen.WinUI.ViewModels;
using Windows.Storage.Pickers;
using Windows.System;

namespace Rennofen.WinUI.Controls;

internal sealed class ImMessageComposerBehavior
{
    private readonly FrameworkElement _stickerPanel;
    private readonly Func<MainViewModel?> _getViewModel;

    public ImMessageComposerBehavior(FrameworkElement stickerPanel, Func<MainViewModel?> getViewModel)
    {
        _stickerPanel = stickerPanel;
        _getViewModel = getViewModel;
    }

    public void OnMessageInputPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Shift+Enter is left unhandled, so the input processes the key itself.
        if (e.Key != VirtualKey.Enter || IsShiftPressed())
        {
            return;
        }

        var vm = _getViewModel();
        if (vm != null && vm.SendImTextCommand.CanExecute(null))
        {
            // The key is marked handled only when the send will actually run, so a disabled
            // command lets Enter reach the input as usual.
            e.Handled = true;
            vm.SendImTextCommand.Execute(null);
        }
    }

    public void OnStickerButtonClick()
    {
        var vm = _getViewModel();
        if (vm == null)
        {
            return;
        }

        // Flips the panel's current state, so repeated clicks alternate between showing and hiding
        // it.
        _stickerPanel.Visibility = _stickerPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Stickers are requested only on the transition to visible; closing the panel triggers no
        // load.
        if (_stickerPanel.Visibility == Visibility.Visible && vm.LoadImStickersCommand.CanExecute(null))
        {
            vm.LoadImStickersCommand.Execute(null);
        }
    }

    public async Task OnImageButtonClickAsync()
    {
        var vm = _getViewModel();
        if (vm == null)
        {
            return;
        }

        _stickerPanel.Visibility = Visibility.Collapsed;
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary
        };
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".gif");
        picker.FileTypeFilter.Add(".webp");

        var window = App.MainWindowInstance;
        if (window != null)
        {
            // A desktop picker needs an owner window handle; when no main window exists, the
            // picker is shown without one.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        }

        var file = await picker.PickSingleFileAsync();
        // Cancelling the picker yields null, so nothing is sent.
        if (file != null && vm.SendImImageCommand.CanExecute(file.Path))
        {
            vm.SendImImageCommand.Execute(file.Path);
        }
    }

    private static bool IsShiftPressed()
    {
        var left = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.LeftShift);
        var right = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightShift);
        // Either Shift key counts, and HasFlag tests only the Down bit, so a key state that also
        // carries other flags is still treated as pressed.
        return left.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down) ||
               right.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }
}
