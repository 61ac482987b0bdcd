/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class VaultManagementView : UserControl
{
    public VaultManagementView()
    {
        InitializeComponent();
    }
}
