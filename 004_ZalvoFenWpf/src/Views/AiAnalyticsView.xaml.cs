/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views
{
    public partial class AiAnalyticsView : UserControl
    {
        public AiAnalyticsView()
        {
            InitializeComponent();
        }
    }
}
