/*
 * Two stateless WPF value converters for amounts: one picks a brush from the sign of a decimal,
 * the other shows numbers as grouped whole numbers for editing and parses typed text back into a
 * decimal.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalvoFen.Wpf.Converters;

public class AmountToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed decimal is coloured. Zero, null, int or double values all fall through to
        // white, and ConvertBack never writes back.
        if (value is decimal amount)
        {
            if (amount > 0) return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D4AF37")); // مدين بالذهب
            if (amount < 0) return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC143C")); // لنا (أحمر)
        }
        return Brushes.White;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public class AmountInputConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null) return string.Empty;
        
        if (value is decimal d)
        {
            // Zero is shown as an empty box so the user types over nothing. N0 with the invariant
            // culture groups with commas and drops the fraction, for example 1234567m becomes
            // "1,234,567".
            return d == 0 ? string.Empty : d.ToString("N0", CultureInfo.InvariantCulture);
        }
        if (value is int i)
        {
            return i == 0 ? string.Empty : i.ToString("N0", CultureInfo.InvariantCulture);
        }
        if (value is double db)
        {
            return db == 0 ? string.Empty : db.ToString("N0", CultureInfo.InvariantCulture);
        }
        
        return value.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return 0m;
            
            // Both the Latin and the Arabic comma are stripped first, so "1،250،000" parses to
            // 1250000. Blank input maps to 0, matching Convert's empty display of zero.
            // Unparseable text returns DoNothing, which leaves the source value unchanged.
            if (decimal.TryParse(str.Replace(",", "").Replace("،", "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                return result;
        }
        return Binding.DoNothing;
    }
}
