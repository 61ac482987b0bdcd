using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace ZalvoFen.Wpf.Converters
{
    /// <summary>
    /// RTL-Safe Decimal Input Converter (Hardware-Aware).
    /// 
    /// Implements TWO-WAY binding that correctly handles intermediate typing states
    /// for gold purity and financial fields in RTL WPF TextBoxes.
    /// 
    /// Handles all hardware scenarios:
    /// - Physical US-Layout QWERTY keyboards (Latin period on numpad)
    /// - Mobile / Samsung soft keyboards entering Arabic-Indic numerals (١٢٣٤)
    /// - Mixed Latin + Arabic separator variants on the same keyboard
    /// 
    /// Stores authoritative values in memory so RTL WPF reflow never corrupts trailing separators.
    /// </summary>
    public class DecimalInputConverter : IValueConverter
    {
        /// <summary>
        /// This converter holds per-instance typing state, so one instance must serve one field;
        /// sharing it across several bindings lets one field's text leak into another.
        /// </summary>
        private string? _liveText;    // Preserves exact user-typed string including trailing separator
        private decimal _liveValue;   // Authoritative underlying decimal value

        // ================================================================
        // Source → UI Direction (Display)  // عرض القيم من المصدر إلى واجهة المستخدم
        // ================================================================

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;
            if (value is decimal d)
            {
                // If source value perfectly matches current live text, return that raw string to avoid
                // reformatting during active typing (which would snap trailing separators away).
                if (_liveText != null && d == _liveValue)
                {
                    return _liveText;
                }

                // A source change that differs from what was typed drops the cached text, so later
                // displays are formatted from the value.
                _liveText = null;
                // Zero shows as empty, so a cleared field and a true zero look the same; 1.50m
                // displays as "1.5".
                return d == 0m ? string.Empty : d.ToString("0.####", CultureInfo.InvariantCulture);
            }
            return value.ToString() ?? string.Empty;
        }

        // ================================================================
        // UI Direction → Source (User Input)  // حفظ وتحويل القيم من واجهة المستخدم إلى الـ ViewModel
        // ================================================================

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Empty or whitespace input is stored as zero, and the raw text is kept so the
                    // box stays empty instead of showing "0".
                    _liveText = text;
                    _liveValue = 0m;
                    return 0m;
                }

                string normalized = NormalizeNumberString(text);

                if (decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
                {
                    _liveText = text;
                    _liveValue = result;
                    return result;
                }

                // Unparseable input leaves the source untouched, so the last good value survives a
                // half-typed entry.
                return Binding.DoNothing;
            }

            return Binding.DoNothing;
        }

        // ================================================================
        // Intelligent Universal Number Normalizer (Supports ALL Layouts)
        // ================================================================

        private static string NormalizeNumberString(string text)
        {
            // Runs of digits are mapped by offset from each block's zero, e.g. U+0663 minus U+0660
            // is 3, giving '3'.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            var sb = new StringBuilder(text.Length);

            // 1. Transliterate Arabic/Persian numerals to standard ASCII 0-9
            // 1. تحويل الأرقام العربية والفارسية إلى أرقام إنجليزية قياسية
            for (int i = 0; i < text.Trim().Length; i++)
            {
                char c = text.Trim()[i];

                // Arabic-Indic (٠-٩ : U+0660 – U+0669)
                if (c >= (char)0x0660 && c <= (char)0x0669)
                {
                    sb.Append((char)('0' + (c - (char)0x0660)));
                }
                // Extended Eastern Arabic / Persian (۰-۹ : U+06F0 – U+06F9)
                else if (c >= (char)0x06F0 && c <= (char)0x06F9)
                {
                    sb.Append((char)('0' + (c - (char)0x06F0)));
                }
                // Arabic Decimal Separator (٫ : U+066B) -> Latin period
                else if (c == (char)0x066B)
                {
                    sb.Append('.');
                }
                // Arabic Comma (، : U+060C) -> Latin comma
                else if (c == (char)0x060C)
                {
                    sb.Append(',');
                }
                else
                {
                    sb.Append(c);
                }
            }

            string s = sb.ToString();

            // 2. Intelligent Universal structural separator detection
            // 2. الكشف الذكي الشامل عن الفواصل العشرية
            int lastDot = s.LastIndexOf('.');
            int lastComma = s.LastIndexOf(',');

            string result;
            // With both separators the rightmost one is the decimal point: "1,234.5" gives 1234.5
            // and "1.234,5" gives 1234.5.
            if (lastDot >= 0 && lastComma >= 0)
            {
                // Both are present: decimal separator is the rightmost character
                // توجد الفاصلتان: يكون الفاصل العشري هو الذي في أقصى اليمين
                if (lastDot > lastComma)
                {
                    result = s.Replace(",", "");
                }
                else
                {
                    result = s.Replace(".", "").Replace(',', '.');
                }
            }
            else if (lastComma >= 0)
            {
                // Only comma exists: check if it's acting as decimal separator
                // توجد فاصلة فقط: هل هي فاصل عشري تنويهي أم فاصل آلاف؟
                int commaCount = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == ',') commaCount++;
                }

                // A single comma is always taken as a decimal point, so "1,234" parses as 1.234,
                // not 1234.
                if (commaCount == 1)
                {
                    result = s.Replace(',', '.'); // Treat single comma as decimal separator نعتبر الفاصلة الواحدة فاصل عشري
                }
                else
                {
                    result = s.Replace(",", ""); // Strip thousand separators فاصل آلاف
                }
            }
            else
            {
                int dotCount = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '.') dotCount++;
                }
                // Two or more dots are dropped as grouping, so "1.234.567" becomes 1234567; one
                // dot stays a decimal point.
                if (dotCount > 1)
                {
                    // Multiple dots are thousand separators (e.g. 1.234.567)
                    result = s.Replace(".", "");
                }
                else
                {
                    result = s;
                }
            }

            return result;
        }
    }
}
