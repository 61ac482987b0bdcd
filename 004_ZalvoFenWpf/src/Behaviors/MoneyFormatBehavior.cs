/*
 * Reformats a TextBox's text on each change as a whole number with the current culture's digit
 * grouping; the attached IsMoney value subscribes or unsubscribes the handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Behaviors
{
    public static class MoneyFormatBehavior
    {
        public static readonly DependencyProperty IsMoneyProperty =
            DependencyProperty.RegisterAttached("IsMoney", typeof(bool), typeof(MoneyFormatBehavior), new PropertyMetadata(false, OnIsMoneyChanged));

        public static bool GetIsMoney(DependencyObject obj) => (bool)obj.GetValue(IsMoneyProperty);
        public static void SetIsMoney(DependencyObject obj, bool value) => obj.SetValue(IsMoneyProperty, value);

        private static void OnIsMoneyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox tb)
            {
                if ((bool)e.NewValue)
                {
                    tb.TextChanged += Tb_TextChanged;
                }
                else
                {
                    tb.TextChanged -= Tb_TextChanged;
                }
            }
        }

        private static void Tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Setting Text inside the handler raises TextChanged again, so the handler unhooks
                // itself to avoid recursion and rehooks at the end.
                tb.TextChanged -= Tb_TextChanged;
                // Strips both the Latin and the Arabic comma, so "1,234" parses as 1234; non-empty
                // text that does not parse is left unchanged.
                string text = tb.Text.Replace(",", "").Replace("،", "");
                if (decimal.TryParse(text, out decimal number))
                {
                    int caret = tb.CaretIndex;
                    int oldLength = tb.Text.Length;
                    tb.Text = number.ToString("N0");
                    int newLength = tb.Text.Length;
                    // The caret shifts by the length change: "1234" with the caret at 4 becomes
                    // "1,234", length 5, which puts the caret at 5.
                    tb.CaretIndex = System.Math.Max(0, caret + (newLength - oldLength));
                }
                else if (string.IsNullOrEmpty(text))
                {
                    tb.Text = "";
                }
                tb.TextChanged += Tb_TextChanged;
            }
        }
    }
}
