using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// تسوية فواتير التجميع.
/// </summary>
public partial class WholesaleSettlementView : UserControl
{
    /// <summary>
    /// Settlement screen for wholesale invoices.
    /// </summary>
    public WholesaleSettlementView()
    {
        InitializeComponent();
    }
}
