/*
 * Caps a sale discount by the caller's role: admins get the admin rate, and every other caller
 * gets the cashier rate.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Discount ceiling per role.
/// Cashier: ≤ 5 % of invoice total.
/// Admin: ≤ 50 % of invoice total.
/// </summary>
public static class SaleDiscountPolicy
{
    public const decimal CashierMaxRate = 0.05m;
    public const decimal AdminMaxRate   = 0.50m;

    /// <summary>
    /// Throws when the discount exceeds the rate times the pre-discount total, while an exactly
    /// equal discount passes. For example, a total of 2000 lets a cashier give 100 and an admin
    /// 1000.
    /// </summary>
    public static void EnsureAllowed(IAuthorizationService auth, decimal discountAmount, decimal totalBeforeDiscount)
    {
        bool isAdmin = auth.HasRole(UserRole.Admin);
        decimal maxRate = isAdmin ? AdminMaxRate : CashierMaxRate;
        decimal maxAllowed = totalBeforeDiscount * maxRate;

        if (discountAmount > maxAllowed)
        {
            throw new InvalidOperationException(isAdmin
                ? $"الخصم ({discountAmount:N2}) يتجاوز الحد الأقصى المسموح ({maxAllowed:N2}) وهو {maxRate:P0} من قيمة الفاتورة."
                : $"الخصم ({discountAmount:N2}) يتجاوز الحد المسموح للكاشير ({maxAllowed:N2}) وهو {maxRate:P0} من قيمة الفاتورة. الخصم الأكبر يتطلب صلاحية المدير.");
        }
    }
}
