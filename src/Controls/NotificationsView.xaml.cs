using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class NotificationsView : UserControl
    {
        /// <summary>
        /// Lists the inherited MainViewModel's Notifications; an item opens through its command.
        /// </summary>
        public NotificationsView()
        {
            InitializeComponent();
        }
    }
}
