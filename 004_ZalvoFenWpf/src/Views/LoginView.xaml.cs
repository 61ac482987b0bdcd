/*
 * Constructs the control by loading its XAML markup and holds no other logic.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>Code-behind for LoginView.</summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
