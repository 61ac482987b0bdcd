using System.Windows;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Lightweight note editor with OK/Cancel. Applying the note is the caller's job.
/// </summary>
public partial class NoteDialog : Window
{
    public NoteDialog(string current)
    {
        InitializeComponent();
        // A null starting note is shown as an empty box.
        NoteTextBox.Text = current ?? string.Empty;
        // Caret goes to the end so typing appends to the existing note.
        NoteTextBox.CaretIndex = NoteTextBox.Text.Length;
        // Focus is set on Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => { NoteTextBox.Focus(); };
    }

    /// <summary>Shows the dialog and returns the edited text, or null if cancelled.</summary>
    public static string? Ask(string? current)
    {
        var dialog = new NoteDialog(current);
        return dialog.ShowDialog() == true ? dialog.NoteTextBox.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal window and decides what Ask returns.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
