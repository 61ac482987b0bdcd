/*
 * Modal dialog that shows a prompt and returns one line of text. The caller reads InputValue only
 * after ShowDialog returns true; cancelling leaves it empty.
 */
using System.Windows;

namespace ZalvoFen.Wpf.Views;

// Simple dialog for single text input.
public partial class InputDialog : Window
{
    public string PromptText
    {
        get { return (string)GetValue(PromptTextProperty); }
        set { SetValue(PromptTextProperty, value); }
    }

    /// <summary>
    /// A dependency property, so the XAML can bind the prompt label to it.
    /// </summary>
    public static readonly DependencyProperty PromptTextProperty =
        DependencyProperty.Register(nameof(PromptText), typeof(string), typeof(InputDialog), new PropertyMetadata(""));

    public string InputValue { get; private set; } = string.Empty;

    public InputDialog(string prompt, string title, string defaultResponse = "")
    {
        InitializeComponent();
        Title = title;
        PromptText = prompt;
        InputTextBox.Text = defaultResponse;
        // Selecting the default text lets typing replace it at once.
        InputTextBox.SelectAll();
        InputTextBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        InputValue = InputTextBox.Text;
        // Setting DialogResult closes the modal window and becomes the value that ShowDialog
        // returns.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
