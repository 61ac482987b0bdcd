/*
 * One-way converter from UserRole or JobRole to Arabic labels. UserRole labels for the non-admin
 * roles add the English name in parentheses, while JobRole labels do not. Unmapped members fall
 * back to the enum member name. ConvertBack returns Binding.DoNothing.
 */
using System.Globalization;
using System.Windows.Data;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Wpf.Converters
{
    public class RoleToStringConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UserRole role)
            {
                return role switch
                {
                    UserRole.Admin => "صاحب المحل",
                    UserRole.Cashier => "كاشير المبيعات (Cashier)",
                    UserRole.VaultManager => "أمين الخزنة (Vault Manager)",
                    UserRole.WorkshopManager => "مدير الورشة (Workshop Manager)",
                    _ => role.ToString()
                };
            }
            else if (value is JobRole jRole)
            {
                return jRole switch
                {
                    JobRole.Admin => "صاحب المحل",
                    JobRole.Cashier => "كاشير المبيعات",
                    JobRole.VaultManager => "أمين الخزنة",
                    JobRole.WorkshopManager => "مدير الورشة",
                    _ => jRole.ToString()
                };
            }

            // Any value that is neither enum, including null or a string, reaches the target
            // unchanged.
            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
