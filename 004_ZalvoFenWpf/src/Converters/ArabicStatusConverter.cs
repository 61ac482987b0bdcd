/*
 * One-way converter that turns status identifiers into Arabic display text for inventory,
 * transfer/repair and availability states. A null value yields an empty string. An unknown status
 * is returned unchanged. ConvertBack returns Binding.DoNothing, so a two-way binding never writes
 * back through it.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalvoFen.Wpf.Converters
{
    /// <summary>
    /// Converts English database status / enum identifiers (e.g. InVault, Pending)
    /// into beautiful Arabic translations for the WPF user interface.
    /// </summary>
    public class ArabicStatusConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            // Going through ToString lets enum values and plain strings match the same labels,
            // since a defined enum member prints as its name.
            var status = value.ToString();

            // The matching is exact and case-sensitive, so "pending" or " Pending" falls through
            // to the fallback and displays as typed.
            return status switch
            {
                // ─── Inventory Statuses ───
                "InVault" => "في الخزنة",
                "InShowroom" => "في صالة العرض",
                "Sold" => "تم البيع",
                "Scrap" => "كسر / صهر",
                "Missing" => "مفقودة",
                "Archived" => "مؤرشف (بعد الدمج)",

                // ─── Transfer / Repair Statuses ───
                "Pending" => "قيد الانتظار",
                "Casting" => "صياغة/صب",
                "Polishing" => "تلميع",
                "StoneSetting" => "تركيب أحجار",
                "QualityControl" => "فحص الجودة",
                "Completed" => "مكتمل",
                "Cancelled" => "ملغى",
                "Delivered" => "تم التسليم",

                // ─── User / System Availability ───
                "Active" => "نشط",
                "Inactive" => "غير نشط",

                // Fallback
                _ => status!
            };
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
