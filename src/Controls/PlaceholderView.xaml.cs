using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PlaceholderView : UserControl
    {
        /// <summary>
        /// Shows the selected navigation item's title and subtitle, for sections with no view yet.
        /// </summary>
        public PlaceholderView()
        {
            InitializeComponent();
        }
    }
}
