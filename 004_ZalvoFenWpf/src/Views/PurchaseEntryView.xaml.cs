/*
 * Constructs the user control by loading its XAML markup; it declares no fields or handlers.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>Code-behind for PurchaseEntryView.</summary>
public partial class PurchaseEntryView : UserControl
{
    public PurchaseEntryView()
    {
        InitializeComponent();
    }
}
