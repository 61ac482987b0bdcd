using System.Windows;
using ZalvoFen.Wpf.Views;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// Shows the messages with the WPF MessageBox and asks for text with <see cref="InputDialog"/>.
    /// </summary>
    public class MessageBoxService : IMessageBoxService
    {
        public void ShowInfo(string message, string title = "نجاح")
            => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        public void ShowWarning(string message, string title = "تنبيه")
            => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

        public void ShowError(string message, string title = "خطأ")
            => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

        public bool Confirm(string message, string title = "تأكيد")
            => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        public string? Prompt(string message, string title, string defaultValue = "")
        {
            var dialog = new InputDialog(message, title, defaultValue);
            // Cancelling or closing the dialog returns null, not the default value. Callers can
            // therefore tell "no answer" from an empty entry.
            return dialog.ShowDialog() == true ? dialog.InputValue : null;
        }
    }
}
