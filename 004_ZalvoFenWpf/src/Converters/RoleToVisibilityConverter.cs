/*
 * Returns Visible or Collapsed by checking the bound role string against a comma-separated list of
 * allowed roles passed as the converter parameter. Admin labels see everything. Other roles need
 * an exact entry in the list, or one of three Arabic labels mapped to its English name. A blank or
 * non-string role, or a missing parameter, collapses.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using System.Linq;

namespace ZalvoFen.Wpf.Converters
{
    public class RoleToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Both value and parameter must be strings before any check, so even an admin role
            // collapses when no parameter is given.
            if (value is string userRole && parameter is string requiredRoles)
            {
                if (string.IsNullOrWhiteSpace(userRole))
                    return Visibility.Collapsed;

                // For example, "Cashier, VaultManager," becomes ["Cashier", "VaultManager"]:
                // entries are trimmed and empty ones dropped.
                var allowedRoles = requiredRoles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                .Select(r => r.Trim())
                                                .ToList();

                // Owner (Admin) bypasses all role restrictions
                if (userRole == "Admin" || userRole == "System Admin" || userRole == "مدير النظام")
                    return Visibility.Visible;

                // The comparison is ordinal and case-sensitive, and the user role itself is not
                // trimmed, so "cashier" or "Cashier " does not match.
                if (allowedRoles.Contains(userRole))
                    return Visibility.Visible;

                // Arabic architectural labels mapping support
                if (userRole == "كاشير" && allowedRoles.Contains("Cashier")) return Visibility.Visible;
                if (userRole == "مدير الورشة" && allowedRoles.Contains("WorkshopManager")) return Visibility.Visible;
                if (userRole == "أمين الخزنة" && allowedRoles.Contains("VaultManager")) return Visibility.Visible;

                return Visibility.Collapsed;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
