using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class SystemMaintenanceView : UserControl
{
    public SystemMaintenanceView()
    {
        InitializeComponent();

        // Bind password manually because PasswordBox is not bindable by default
        DatabasePasswordBox.PasswordChanged += (s, e) =>
        {
            // Pushes the password on every change, so the view model always holds the latest text.
            if (DataContext is ViewModels.SystemMaintenanceViewModel viewModel)
            {
                viewModel.DatabasePassword = DatabasePasswordBox.Password;
            }
        };
    }
}
