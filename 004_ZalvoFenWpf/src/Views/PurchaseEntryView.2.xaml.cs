/*
 * Code-behind that only loads the view's XAML; it holds no logic.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class PurchaseEntryView : UserControl
{
    public PurchaseEntryView()
    {
        InitializeComponent();
    }
}
