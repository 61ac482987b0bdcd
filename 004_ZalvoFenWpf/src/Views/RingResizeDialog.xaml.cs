/*
 * Modal dialog that reads a weight and an enlarge-or-reduce choice, exposing both through
 * read-only properties only after OK accepts the input, and closing with a true or false
 * DialogResult.
 */
using System.Windows;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Lightweight dialog to capture ring resize parameters: enlarge or reduce, plus weight.
/// </summary>
public partial class RingResizeDialog : Window
{
    public bool IsEnlarge { get; private set; }
    public decimal Weight { get; private set; }

    public RingResizeDialog()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Text that does not parse or is negative keeps the dialog open with a warning, but zero
        // is accepted, so entering 0 closes it with Weight 0.
        if (decimal.TryParse(TxtWeight.Text, out var parsedWeight) && parsedWeight >= 0)
        {
            Weight = parsedWeight;
            // A null IsChecked counts as reduce, so IsEnlarge is true only when the enlarge radio
            // is explicitly checked.
            IsEnlarge = RadioEnlarge.IsChecked == true;
            DialogResult = true;
            return;
        }
        MessageBox.Show("يرجى إدخال وزن صحيح.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
