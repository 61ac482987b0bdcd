using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views.Windows;

public partial class TrayManagementWindow : Window
{
    /// <summary>
    /// The window has only an empty Grid, so there is no code-behind beyond InitializeComponent.
    /// </summary>
    public TrayManagementWindow()
    {
        InitializeComponent();
    }
}
