/*
 * Modal window that collects a non-negative weight and an enlarge-or-shrink choice, which the
 * caller reads from Weight and IsEnlarge after ShowDialog returns true.
 */
using System.Windows;

namespace ZalvoFen.Wpf.Views;

public partial class RingResizeDialog : Window
{
    public bool IsEnlarge { get; private set; }
    public decimal Weight { get; private set; } = 0m;

    public RingResizeDialog()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Non-numeric or negative text keeps the dialog open, while zero is accepted, so "0"
        // closes it with Weight 0.
        if (decimal.TryParse(TxtWeight.Text, out decimal weight) && weight >= 0)
        {
            this.Weight = weight;
            this.IsEnlarge = RadioEnlarge.IsChecked == true;
            // Setting DialogResult closes the dialog, which is why both properties are assigned
            // first.
            this.DialogResult = true;
        }
        else
        {
            MessageBox.Show("يرجى إدخال وزن صحيح.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
