using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Interaction logic for ScrapVaultView.xaml
/// </summary>
public partial class ScrapVaultView : UserControl
{
    /// <summary>
    /// Only loads the XAML markup; this code-behind holds no logic.
    /// </summary>
    public ScrapVaultView()
    {
        InitializeComponent();
    }
}
