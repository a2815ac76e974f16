using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PrivateConversationPanel : UserControl
    {
        /// <summary>
        /// Its markup is an empty Grid, so it shows nothing.
        /// </summary>
        public PrivateConversationPanel()
        {
            InitializeComponent();
        }
    }
}
