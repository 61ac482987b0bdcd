using System.Windows;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Small in-app dialog for typing a free-text note.
/// </summary>
public partial class NoteDialog : Window
{
    public NoteDialog(string? current)
    {
        InitializeComponent();
        NoteTextBox.Text = current ?? string.Empty;
        // The caret goes to the end, so typing appends to the existing note.
        NoteTextBox.CaretIndex = NoteTextBox.Text.Length;
        Loaded += (_, _) =>
        {
            // Focus is deferred to Loaded, because the box cannot take keyboard focus before then.
            NoteTextBox.Focus();
        };
    }

    /// <summary>Shows the dialog; returns the typed note, or null when cancelled.</summary>
    public static string? Ask(string? current)
    {
        var dlg = new NoteDialog(current);
        // Any close without OK, including the title-bar button, returns null.
        return dlg.ShowDialog() == true ? dlg.NoteTextBox.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
