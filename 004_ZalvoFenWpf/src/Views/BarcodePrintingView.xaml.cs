/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views
{
    public partial class BarcodePrintingView : UserControl
    {
        public BarcodePrintingView()
        {
            InitializeComponent();
        }
    }
}
