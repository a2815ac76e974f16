using Microsoft.UI.Xaml.Controls;

namespace Rennofen.WinUI.Controls
{
    public sealed partial class PersonalCenterView : UserControl
    {
        /// <summary>
        /// Items come from DataContext, which must hold a TimelineItem collection.
        /// </summary>
        public PersonalCenterView()
        {
            InitializeComponent();
        }
    }
}
