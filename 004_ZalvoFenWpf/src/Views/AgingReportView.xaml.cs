/*
 * Code-behind for a report user control that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views
{
    public partial class AgingReportView : UserControl
    {
        public AgingReportView()
        {
            InitializeComponent();
        }
    }
}
