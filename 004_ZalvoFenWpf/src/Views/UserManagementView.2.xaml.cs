/*
 * Code-behind whose constructor only builds this user control from its markup.
 */
using System.Windows.Controls;
    
namespace ZalvoFen.Wpf.Views;

public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        InitializeComponent();
    }
}
