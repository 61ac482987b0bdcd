/*
 * Code-behind that only loads the XAML for this view.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class EndOfDayZReportView : UserControl
{
    public EndOfDayZReportView()
    {
        InitializeComponent();
    }
}
