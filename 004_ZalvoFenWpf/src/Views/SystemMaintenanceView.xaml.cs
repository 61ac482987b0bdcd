/*
 * User control that copies the password box text into the view model on every change, because
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class SystemMaintenanceView : UserControl
{
    public SystemMaintenanceView()
    {
        InitializeComponent();
        DatabasePasswordBox.PasswordChanged += (_, _) =>
        {
            // A change made while DataContext is not a SystemMaintenanceViewModel is dropped, and
            // nothing is copied back from the view model into the box.
            if (DataContext is SystemMaintenanceViewModel vm) vm.DatabasePassword = DatabasePasswordBox.Password;
        };
    }
}
