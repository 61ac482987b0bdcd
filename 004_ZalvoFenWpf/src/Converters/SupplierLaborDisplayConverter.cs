using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalvoFen.Wpf.Converters
{
    /// <summary>
    /// MultiBinding converter that formats the Supplier Labor Assurance display string.
    /// Takes [decimal laborAmount, string laborCurrency] and returns:
    ///   - "15.00 $" if amount &gt; 0 and currency = USD
    ///   - "15,000 د.ع" if amount &gt; 0 and currency = IQD
    ///   - "" (empty) if amount = 0 or null (keeps UI clean)
    /// </summary>
    public class SupplierLaborDisplayConverter : IMultiValueConverter
    {
        /// <summary>
        /// Zero, negative or missing amounts and any currency other than "USD" or "IQD" give an
        /// empty string, e.g. 15000m with "IQD" gives "15,000 د.ع".
        /// </summary>
        public static string Format(decimal? amount, string? currency)
        {
            if (!amount.HasValue || amount.Value <= 0) return string.Empty;

            return currency switch
            {
                "USD" => amount.Value.ToString("#,0.##", CultureInfo.InvariantCulture) + " $",
                "IQD" => amount.Value.ToString("#,0.##", CultureInfo.InvariantCulture) + " د.ع",
                _ => string.Empty
            };
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The MultiBinding must supply the amount first and the currency second; fewer values
            // show nothing.
            if (values == null || values.Length < 2) return string.Empty;

            // Only a boxed decimal counts; an int or double amount is treated as missing and shows
            // nothing.
            decimal? amount = values[0] is decimal d ? d : null;
            string? currency = values[1] as string;

            return Format(amount, currency);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Display-only; a two-way MultiBinding would throw here.
            throw new NotSupportedException();
        }
    }
}
