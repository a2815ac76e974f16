using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class NotificationsView : UserControl
    {
        /// <summary>
        /// The list binds to DataContext, so set it to a NotificationItem collection.
        /// </summary>
        public NotificationsView()
        {
            InitializeComponent();
        }
    }
}
