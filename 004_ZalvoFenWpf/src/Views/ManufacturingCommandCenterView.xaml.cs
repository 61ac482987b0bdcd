using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Code-behind for the unified manufacturing command center. All behaviour lives
/// in the linked ManufacturingCommandCenterViewModel.
/// </summary>
public partial class ManufacturingCommandCenterView : UserControl
{
    public ManufacturingCommandCenterView()
    {
        // InitializeComponent wires the XAML; no code-behind logic belongs here.
        InitializeComponent();
    }
}
