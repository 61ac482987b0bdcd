/*
 * Collects a piece count and a weight for selling part of a bulk item, with the count capped by
 * the limit passed in. Confirm_Click validates both values, copies them into PiecesSold and
 * WeightSold, and sets IsConfirmed before closing. Cancel_Click closes with IsConfirmed false, so
 * callers should check that flag before reading the two values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views
{
    public partial class BulkItemDialog : Window
    {
        public int PiecesSold { get; private set; }
        public decimal WeightSold { get; private set; }
        public bool IsConfirmed { get; private set; } = false;

        private readonly int _maxPieces;

        public BulkItemDialog(int maxPieces)
        {
            InitializeComponent();
            _maxPieces = maxPieces;
            PiecesTextBox.Text = "1";
            WeightTextBox.Focus();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Comma and Arabic comma both become a dot, so invariant parsing reads "2,5" or "2،5"
            // as 2.5. Without this step, NumberStyles.Any would treat "2,5" as 25.
            var weightText = (WeightTextBox.Text ?? "").Replace(",", ".").Replace("،", ".").Trim();
            
            if (int.TryParse(PiecesTextBox.Text, out int pieces) && 
                decimal.TryParse(weightText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal weight))
            {
                // Zero or negative input is refused, for example 0 pieces or a weight of -1.
                if (pieces <= 0 || weight <= 0m)
                {
                    MessageBox.Show("يرجى إدخال قيم صحيحة أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A count equal to the limit is accepted; only a larger one is refused.
                if (pieces > _maxPieces)
                {
                    MessageBox.Show($"عدد القطع لا يمكن أن يتجاوز {_maxPieces}.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                    
                PiecesSold = pieces;
                WeightSold = weight;
                IsConfirmed = true;
                Close();
            }
            else
            {
                MessageBox.Show("يرجى إدخال أرقام صحيحة.", "خطأ إدخال", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            Close();
        }
    }
}
