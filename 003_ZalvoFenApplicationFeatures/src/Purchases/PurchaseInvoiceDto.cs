using System;
using System.Collections.Generic;
using MediatR;
using System.Linq;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Purchases;

/// <summary>
/// Both per-currency totals are computed on read from Items and Expenses, so they follow any change
/// to those lists.
/// </summary>
public record PurchaseInvoiceDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string SupplierName,
    string InvoiceCurrency,
    decimal TotalWeight,
    decimal TotalAmount,
    decimal PaidAmountIQD,
    decimal PaidAmountUSD,
    decimal PaidAmountGold,
    string Notes,
    List<PurchaseInvoiceItemDto> Items,
    decimal GoldRate,
    string DealType = "GoldAccount",
    decimal TotalPureWeight = 0,
    List<PurchaseExpenseDto>? Expenses = null,
    int PaidGoldKarat = 21
)
{
    public decimal? PurchaseTimePaidGold { get; init; }

    /// <summary>
    /// Any currency other than "USD", including empty, puts the whole total on the IQD side.
    /// </summary>
    public decimal TotalAmountIQD => InvoiceCurrency == "USD" ? 0 : TotalAmount;
    public decimal TotalAmountUSD => InvoiceCurrency == "USD" ? TotalAmount : 0;

    public decimal? LaborPaidIQD { get; init; }
    public decimal? LaborPaidUSD { get; init; }

    /// <summary>
    /// Pure gold of a cash deal set off against the supplier's balance (PurchaseInvoice.GoldOffsetPure).
    /// Invoices recorded before the offset existed carry null: their paid amounts leave out the
    /// labour paid, while later invoices settle gold value and labour as one amount.
    /// </summary>
    public decimal? GoldOffsetPure { get; init; }
    public bool IsAmountSettled => GoldOffsetPure.HasValue;

    /// <summary>
    /// The gold value still to be paid once the offset is taken out, in proportion to pure weight,
    /// as the purchase screen works it out: 10,000 for 20 g pure with a 5 g offset leaves 7,500.
    /// Dinar values are rounded with the labour to whole dinars; zero for gold-account deals.
    /// </summary>
    public decimal GoldValueDue
    {
        get
        {
            if (DealType != "Cash" || TotalPureWeight <= 0) return 0m;
            var due = Math.Round(TotalAmount * (TotalPureWeight - (GoldOffsetPure ?? 0m)) / TotalPureWeight, 2);
            return InvoiceCurrency == "USD" ? due : ZalvoFen.Domain.Common.GoldHelper.IqdCashGoldDue(due, TotalLaborIQD);
        }
    }

    // Merged Expense Helpers
    /// <summary>IQD expenses with WithLabor PaymentMethod (labor+expense combined)</summary>
    public decimal MergedExpensesIQD => Expenses?
        .Where(e => (e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)) && e.PaymentMethod == "WithLabor")
        .Sum(e => e.Amount) ?? 0;

    /// <summary>USD expenses with WithLabor PaymentMethod (labor+expense combined)</summary>
    public decimal MergedExpensesUSD => Expenses?
        .Where(e => e.Currency == "USD" && e.PaymentMethod == "WithLabor")
        .Sum(e => e.Amount) ?? 0;

    /// <summary>Total financial charges in IQD (Labor + WithLabor expenses)</summary>
    public decimal TotalChargesIQD => TotalLaborIQD + MergedExpensesIQD;

    /// <summary>Total financial charges in USD (Labor + WithLabor expenses)</summary>
    public decimal TotalChargesUSD => TotalLaborUSD + MergedExpensesUSD;

    // Effective Paid & Remaining (unified)
    /// <summary>Effective amount paid towards financial charges IQD (falls back to total charge if null)</summary>
    public decimal EffectiveLaborPaidIQD => LaborPaidIQD ?? TotalChargesIQD;

    /// <summary>Effective amount paid towards financial charges USD (falls back to total charge if null)</summary>
    public decimal EffectiveLaborPaidUSD => LaborPaidUSD ?? TotalChargesUSD;

    /// <summary>
    /// Clamped at zero so overpaying labor never shows as negative remaining; with charges 100 and
    /// 150 paid, remaining is 0.
    /// </summary>
    public decimal LaborRemainingIQD => Math.Max(0, TotalChargesIQD - EffectiveLaborPaidIQD);
    public decimal LaborRemainingUSD => Math.Max(0, TotalChargesUSD - EffectiveLaborPaidUSD);


    /// <summary>
    /// Null items fall back to TotalAmount only for cash deals; an empty list sums to 0 without
    /// falling back.
    /// </summary>
    public decimal TotalGoldValue => Items?.Sum(i => i.Amount) ?? (DealType == "Cash" ? TotalAmount : 0);

    /// <summary>
    /// Labor with no currency set is treated as IQD, matching the expense filters.
    /// </summary>
    public decimal TotalLaborIQD => Items?.Where(i => i.LaborCurrency == "IQD" || string.IsNullOrEmpty(i.LaborCurrency)).Sum(i => i.EffectiveLabor) ?? 0;
    public decimal TotalLaborUSD => Items?.Where(i => i.LaborCurrency == "USD").Sum(i => i.EffectiveLabor) ?? 0;

    // Expense Breakdown
    public decimal CashExpensesIQD => Expenses?.Where(e => (e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)) && e.PaymentMethod == "Cash").Sum(e => e.Amount) ?? 0;
    public decimal CashExpensesUSD => Expenses?.Where(e => e.Currency == "USD" && e.PaymentMethod == "Cash").Sum(e => e.Amount) ?? 0;

    public decimal SupplierExpensesIQD => Expenses?.Where(e => (e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)) && e.PaymentMethod == "SupplierAccount").Sum(e => e.Amount) ?? 0;
    public decimal SupplierExpensesUSD => Expenses?.Where(e => e.Currency == "USD" && e.PaymentMethod == "SupplierAccount").Sum(e => e.Amount) ?? 0;

    /// <summary>
    /// Unlike the cash and supplier filters, any currency other than "USD" counts as IQD here, not
    /// just "IQD" or empty.
    /// </summary>
    public decimal ShopExpensesIQD => Expenses?.Where(e => e.Currency != "USD" && e.PaymentMethod == "ShopExpense").Sum(e => e.Amount) ?? 0;
    public decimal ShopExpensesUSD => Expenses?.Where(e => e.Currency == "USD" && e.PaymentMethod == "ShopExpense").Sum(e => e.Amount) ?? 0;

    /// <summary>
    /// Labor counts as cash out at its effective value, so a null LaborPaidIQD adds the full IQD
    /// charges here.
    /// </summary>
    public decimal TotalCashOutflowIQD => PaidAmountIQD + EffectiveLaborPaidIQD + CashExpensesIQD + ShopExpensesIQD;
    public decimal TotalCashOutflowUSD => PaidAmountUSD + EffectiveLaborPaidUSD + CashExpensesUSD + ShopExpensesUSD;

    /// <summary>
    /// Gold-account deals carry no cash value for the gold itself; otherwise item amounts are used,
    /// falling back to TotalAmount when items sum to zero.
    /// </summary>
    private decimal CashGoldValue => DealType == "GoldAccount" ? 0 : (TotalGoldValue > 0 ? TotalGoldValue : TotalAmount);

    /// <summary>
    /// USD invoices put the gold value on the USD side only, so IQD debt is expenses billed to the
    /// supplier, less IQD paid, plus unpaid labor; it can go negative when IQD paid exceeds these.
    /// </summary>
    public decimal SupplierRemainingDebtIQD => (InvoiceCurrency == "USD" ? 0 : CashGoldValue) + SupplierExpensesIQD - PaidAmountIQD + LaborRemainingIQD;
    public decimal SupplierRemainingDebtUSD => (InvoiceCurrency == "USD" ? CashGoldValue : 0) + SupplierExpensesUSD - PaidAmountUSD + LaborRemainingUSD;
}
