/*
 * Loads the control's XAML layout in its constructor and defines no further members.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class OpeningBalancesView : UserControl
{
    public OpeningBalancesView()
    {
        InitializeComponent();
    }
}
