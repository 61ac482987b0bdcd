/*
 * Loads the control's XAML-declared layout; the code-behind holds no other behaviour.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class JewelryRepairView : UserControl
{
    public JewelryRepairView()
    {
        InitializeComponent();
    }
}
