/*
 * Attached bool property that, when true on a TextBox, rewrites its text as a grouped whole number
 * after each edit. Setting it subscribes Tb_TextChanged and clearing it unsubscribes. The handler
 * strips commas, parses the rest as a decimal and writes it back with N0. It then shifts the caret
 * by the change in length. The handler detaches itself around its own write, so that assignment
 * cannot re-enter it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Behaviors;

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
                tb.TextChanged += Tb_TextChanged;
            else
                tb.TextChanged -= Tb_TextChanged;
        }
    }

    private static void Tb_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Unsubscribe to avoid infinite loop recursion
            tb.TextChanged -= Tb_TextChanged;

            // Both the Latin comma and the Arabic comma are removed, so text that was already
            // formatted parses again on the next edit.
            var raw = tb.Text.Replace(",", "").Replace("،", "");
            if (decimal.TryParse(raw, out var val))
            {
                var caret = tb.CaretIndex;
                var oldLen = tb.Text.Length;

                // Apply standard grouping format N0
                tb.Text = val.ToString("N0");

                var newLen = tb.Text.Length;
                // The caret moves by the length change: typing "1234" with the caret at 4 gives
                // "1,234", length 5, so the caret goes to 5.
                tb.CaretIndex = Math.Max(0, caret + (newLen - oldLen));
            }
            else if (string.IsNullOrEmpty(raw))
            {
                // The raw text is empty only when the box held nothing but separators, e.g. ",",
                // which is then cleared.
                tb.Text = "";
            }

            tb.TextChanged += Tb_TextChanged;
        }
    }
}
