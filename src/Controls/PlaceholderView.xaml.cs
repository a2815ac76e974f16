using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PlaceholderView : UserControl
    {
        /// <summary>
        /// Shows only an empty Grid, with no bindings or content.
        /// </summary>
        public PlaceholderView()
        {
            InitializeComponent();
        }
    }
}
