/*
 * Only initializes the XAML-defined elements of this user control, nothing else.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class MissingItemsView : UserControl
{
    public MissingItemsView()
    {
        InitializeComponent();
    }
}
