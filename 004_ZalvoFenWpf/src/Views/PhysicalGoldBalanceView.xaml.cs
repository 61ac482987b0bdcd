using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>Code-behind for the dedicated Physical Gold Balance indicator card.</summary>
public partial class PhysicalGoldBalanceView : UserControl
{
    public PhysicalGoldBalanceView()
    {
        // Markup-only card; InitializeComponent loads its XAML layout and bindings.
        InitializeComponent();
    }
}
