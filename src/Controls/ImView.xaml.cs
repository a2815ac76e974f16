/*
 * Forwards the IM panel's tab clicks and list selections to commands on the MainViewModel found in
 * DataContext, and does nothing when DataContext is another type.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Rennofen.WinUI.Models;
using Rennofen.WinUI.ViewModels;
using System.Linq;

namespace Rennofen.WinUI.Controls;

public sealed partial class ImView : UserControl
{
    public ImView()
    {
        this.InitializeComponent();
    }

    private void OnImConversationTabClick(object sender, RoutedEventArgs e)
    {
        SelectImTab(ImPanelTab.Conversations);
    }

    private void OnImGroupsTabClick(object sender, RoutedEventArgs e)
    {
        SelectImTab(ImPanelTab.Groups);
    }

    private void OnImContactsTabClick(object sender, RoutedEventArgs e)
    {
        SelectImTab(ImPanelTab.Contacts);
    }

    private void OnImListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListView listView
            && listView.SelectedItem is ImListItem item
            && DataContext is MainViewModel viewModel)
        {
            var previousItem = e.RemovedItems.FirstOrDefault() as ImListItem;
            // Skips the command when the newly selected item has the same Source and an Id equal
            // ignoring case (for example "a1" after "A1") as the item just deselected.
            if (previousItem is not null
                && previousItem.Source == item.Source
                && string.Equals(previousItem.Id, item.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            viewModel.SelectImItemCommand.Execute(item);
        }
    }

    private void SelectImTab(ImPanelTab tab)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // When no ImTabs entry has this tab, item is null and the command still runs with null.
        var item = viewModel.ImTabs.FirstOrDefault(x => x.Tab == tab);
        viewModel.SelectImTabCommand.Execute(item);
    }
}
