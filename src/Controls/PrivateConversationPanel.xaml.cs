using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PrivateConversationPanel : UserControl
    {
        /// <summary>
        /// The open private chat: its messages, composer and voice call.
        /// </summary>
        public PrivateConversationPanel()
        {
            InitializeComponent();
        }
    }
}
