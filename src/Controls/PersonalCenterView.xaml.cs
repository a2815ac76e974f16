using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PersonalCenterView : UserControl
    {
        /// <summary>
        /// Shows the inherited MainViewModel's browsing history, favourites and local cache; an item
        /// opens its detail window.
        /// </summary>
        public PersonalCenterView()
        {
            InitializeComponent();
        }
    }
}
