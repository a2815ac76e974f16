/*
 * Shows one timeline item in its own window. The constructor binds the injected view model as the
 * root data context and sets up a custom title bar, icon and starting size. Load passes the item
 * on to the view model. The click handlers read the bound object from the clicked button's Tag and
 * forward it to the matching view-model command.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.ViewModels;

namespace Rennofen.WinUI;

public sealed partial class ContentDetailWindow : Window
{
    public ContentDetailWindow(ContentDetailWindowViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        Root.DataContext = viewModel;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DetailTitleBar);
        AppWindow.SetIcon("Assets/AppIcon.ico");
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1240, 800));
    }

    public ContentDetailWindowViewModel ViewModel { get; }

    public void Load(TimelineItem item)
    {
        ViewModel.Load(item);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnThumbnailClicked(object sender, RoutedEventArgs e)
    {
        // A button whose Tag is not a string is ignored and no command runs; the reply handlers
        // below likewise need a TimelineComment.
        if (sender is Button { Tag: string imageUrl })
        {
            ViewModel.SelectImageCommand.Execute(imageUrl);
        }
    }

    private void OnReplyClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TimelineComment comment })
        {
            ViewModel.StartReplyCommand.Execute(comment);
        }
    }

    private void OnLoadRepliesClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TimelineComment comment })
        {
            ViewModel.LoadRepliesCommand.Execute(comment);
        }
    }
}
