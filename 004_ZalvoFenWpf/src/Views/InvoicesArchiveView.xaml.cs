/*
 * Builds this user control from its XAML markup and adds no logic of its own.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class InvoicesArchiveView : UserControl
{
    public InvoicesArchiveView()
    {
        InitializeComponent();
    }
}
