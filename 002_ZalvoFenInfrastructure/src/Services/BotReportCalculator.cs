/*
 * Computes daily-report figures from in-memory invoices, purchases and scrap transactions. Sales
 * totals skip returned invoices, returned items and invoices left with no active items. They
 * prorate each invoice's discount onto its active items and convert USD invoices to IQD, using a
 * rate that falls back to 1500 when it is not positive. ComputeReportWindow gives a range of local
 * days as UTC bounds.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Infrastructure.Services;

public static class BotReportCalculator
{
    public const decimal DefaultUsdToIqdRate = 1500m;
    public const decimal BasePurity = 875m;

    public static ReportWindow ComputeReportWindow(int daysBack = 0)
    {
        // Example with daysBack 2: the start is local midnight two days ago and the end is local
        // midnight tomorrow. That covers three whole local days including today, so DayCount is 3.
        var localDay = DateTime.Now.Date.AddDays(-daysBack);
        var localStart = DateTime.SpecifyKind(localDay, DateTimeKind.Unspecified);
        // ToUniversalTime treats an Unspecified kind as local time, so these become the UTC
        // instants of those local midnights.
        var utcStart = localStart.ToUniversalTime();
        var localEnd = DateTime.SpecifyKind(localDay.AddDays(daysBack + 1), DateTimeKind.Unspecified);
        var utcEnd = localEnd.ToUniversalTime();
        return new ReportWindow(localStart, utcStart, utcEnd, daysBack + 1);
    }

    public static DateTime UtcToLocalTime(DateTime utcStored) =>
        DateTime.SpecifyKind(DateTime.SpecifyKind(utcStored, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified);

    /// <summary>
    /// Scales a purity to the 875 base, so 750 gives about 0.857. Zero or negative purity counts as
    /// 875, giving a ratio of 1.
    /// </summary>
    public static decimal NormalizePurityRatio(decimal purity) =>
        purity > 0m ? purity / BasePurity : 1m;

    private static decimal SafeRate(decimal usdToIqdRate) =>
        usdToIqdRate > 0m ? usdToIqdRate : DefaultUsdToIqdRate;

    private static IEnumerable<(Invoice Invoice, List<InvoiceItem> Active)> EnumerateActive(
        IEnumerable<Invoice> invoices)
    {
        foreach (var invoice in invoices)
        {
            if (invoice.IsReturned) continue;
            var active = invoice.SaleItems.Where(x => !x.IsReturned).ToList();
            if (active.Count == 0) continue;
            yield return (invoice, active);
        }
    }

    private static decimal AllocatedDiscount(Invoice invoice, List<InvoiceItem> active)
    {
        // Example: a pre-VAT gross of 1000, active items of 600 and a discount of 100 give 60. The
        // result never exceeds the active subtotal, and with no positive gross the whole discount
        // is capped that way.
        var activeSubtotal = active.Sum(x => x.TotalAmount - x.VATAmount);
        var gross = invoice.SaleItems.Sum(x => x.TotalAmount - x.VATAmount);
        var allocated = invoice.DiscountAmount;
        if (gross > 0m)
            allocated = invoice.DiscountAmount * (activeSubtotal / gross);

        allocated = Math.Min(allocated, activeSubtotal);
        return GoldHelper.RoundMonetaryValue(allocated, 2);
    }

    private static decimal NetAmountAfterDiscount(Invoice invoice, List<InvoiceItem> active)
    {
        var subtotal = active.Sum(x => x.TotalAmount - x.VATAmount);
        var vat = active.Sum(x => x.VATAmount);
        var discount = AllocatedDiscount(invoice, active);
        var net = subtotal - discount;

        // VAT shrinks by the same share as the subtotal. A subtotal of 600, VAT of 90 and a
        // discount of 60 give a ratio of 0.9, VAT of 81 and a net of 621.
        if (subtotal > 0m && vat > 0m)
        {
            var ratio = (subtotal - discount) / subtotal;
            net += GoldHelper.RoundMonetaryValue(vat * ratio, 2);
        }

        return GoldHelper.RoundMonetaryValue(net, 2);
    }

    public static int ComputeActiveInvoiceCount(IEnumerable<Invoice> invoices) =>
        invoices.Count(i => !i.IsReturned && i.SaleItems.Any(x => !x.IsReturned));

    public static decimal ComputeNetSalesIQD(
        IEnumerable<Invoice> invoices,
        decimal usdToIqdRate)
    {
        var rate = SafeRate(usdToIqdRate);
        decimal total = 0m;
        foreach (var (invoice, active) in EnumerateActive(invoices))
        {
            var net = NetAmountAfterDiscount(invoice, active);
            // Only the exact string USD is converted; every other currency value is added
            // unconverted.
            total += invoice.InvoiceCurrency == "USD" ? net * rate : net;
        }

        return total;
    }

    public static decimal ComputeProfitLaborIQD(
        IEnumerable<Invoice> invoices,
        decimal usdToIqdRate)
    {
        var rate = SafeRate(usdToIqdRate);
        decimal total = 0m;
        foreach (var (invoice, active) in EnumerateActive(invoices))
        {
            var raw = active.Sum(x => x.ProfitMargin + x.LaborCost);
            raw -= AllocatedDiscount(invoice, active);
            // Each invoice is floored at zero, so a discount larger than its profit and labor
            // cannot reduce other invoices' totals.
            if (raw < 0m) raw = 0m;
            total += invoice.InvoiceCurrency == "USD" ? raw * rate : raw;
        }

        return total;
    }

    public static decimal ComputeSoldWeight(IEnumerable<Invoice> invoices)
    {
        decimal total = 0m;
        foreach (var (_, active) in EnumerateActive(invoices))
            total += active.Sum(x => x.Weight);
        return total;
    }

    public static decimal ComputePurchaseAmountIQD(
        IEnumerable<PurchaseInvoice> purchases,
        decimal usdToIqdRate)
    {
        var rate = SafeRate(usdToIqdRate);
        return purchases.Sum(p => p.TotalAmountIQD + (p.TotalAmountUSD * rate));
    }

    public static decimal ComputePurchaseWeight(IEnumerable<PurchaseInvoice> purchases) =>
        purchases.Sum(p => p.TotalWeight);

    public static decimal ComputeScrapBalance875(IEnumerable<ScrapVaultTransaction> transactions) =>
        transactions.Sum(t => t.Weight * NormalizePurityRatio(t.Purity));
}
