/*
 * Code-behind that only loads its XAML; no login logic lives here.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
