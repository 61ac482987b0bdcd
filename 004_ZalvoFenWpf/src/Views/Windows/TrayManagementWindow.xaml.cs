using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views.Windows;

public partial class TrayManagementWindow : Window
{
    /// <summary>
    /// The controls bind to TrayManagementViewModel, so there is no code-behind beyond
    /// InitializeComponent.
    /// </summary>
    public TrayManagementWindow()
    {
        InitializeComponent();
    }
}
