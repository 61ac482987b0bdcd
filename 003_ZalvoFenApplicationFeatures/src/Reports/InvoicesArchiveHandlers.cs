/*
 * Admin-only read handlers over the invoice archive: a newest-first invoice list, a labor-profit
 * summary for a date range, and one invoice's details. The list and the summary share Filtered,
 * which builds a no-tracking query bounded by date and optionally narrowed by a search term. The
 * summary and the details both pass an unexecuted query of sold gold item ids to
 * SupplierLaborAsync and TraysAsync. They then feed each sale item, with its supplier labor and
 * tray flag, into LaborProfitTotals. Each handler calls RequireRole before touching the
 * repositories.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public class InvoicesArchiveHandlers :
    IRequestHandler<GetFilteredInvoicesQuery, List<InvoiceSummaryDto>>,
    IRequestHandler<GetInvoiceDetailsQuery, InvoiceDetailsDto>,
    IRequestHandler<GetInvoicesLaborSummaryQuery, InvoicesLaborSummaryDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public InvoicesArchiveHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<InvoiceSummaryDto>> Handle(GetFilteredInvoicesQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var query = Filtered(request.SearchTerm, request.StartDate, request.EndDate);

        // The flag is true only when the invoice is not returned, not in a Z report, and has no
        // returned sale item.
        return await query
            .OrderByDescending(x => x.InvoiceDate)
            .Select(x => new InvoiceSummaryDto(
                x.Id,
                x.InvoiceNumber,
                x.InvoiceDate,
                x.CustomerName,
                x.CustomerPhone,
                x.GrandTotal,
                !x.IsReturned && !x.IsIncludedInZReport && !x.SaleItems.Any(i => i.IsReturned),
                x.AmountPaid,
                x.InvoiceCurrency
            ))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Both date bounds are inclusive, so an end value at midnight leaves out invoices later that
    /// same day.
    /// </summary>
    private IQueryable<Invoice> Filtered(string searchTerm, DateTime start, DateTime end)
    {
        var query = _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => x.InvoiceDate >= start && x.InvoiceDate <= end);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Both the term and the columns are lowercased, so the substring match ignores case in
            // invoice number, customer name and phone.
            var term = searchTerm.Trim().ToLower();
            query = query.Where(x =>
                x.InvoiceNumber.ToLower().Contains(term) ||
                x.CustomerName.ToLower().Contains(term) ||
                x.CustomerPhone.ToLower().Contains(term));
        }

        return query;
    }

    /// <summary>توليفة مقدّم الخدمة لكل قطعة: قيمة مجرّدة بالعملة الأصلية. يعيد قاموساً فارغاً عند سقوط بيانات قديمة قبل إدخال الجدول.</summary>
    private async Task<Dictionary<Guid, (decimal Amount, string Currency)>> SupplierLaborAsync(IQueryable<Guid> goldItemIds, CancellationToken ct)
    {
        // Cancellation is rethrown so the caller's token still stops the request; any other
        // failure falls back to an empty dictionary.
        try
        {
            // goldItemIds is still an IQueryable, so Contains is sent to the database as a
            // subquery rather than a list of values; rows with zero or negative amounts are
            // dropped.
            var labors = await _unitOfWork.Repository<GoldItemSupplierLabor>().Query().AsNoTracking()
                .Where(l => l.Amount > 0 && goldItemIds.Contains(l.GoldItemId))
                .Select(l => new { l.GoldItemId, l.Amount, l.Currency })
                .ToListAsync(ct);

            var d = new Dictionary<Guid, (decimal Amount, string Currency)>();
            // If several labor rows share a GoldItemId, the last one read overwrites the earlier
            // ones.
            foreach (var l in labors) d[l.GoldItemId] = (l.Amount, l.Currency);
            return d;
        }
        catch (OperationCanceledException) { throw; }
        catch { return new Dictionary<Guid, (decimal, string)>(); }
    }

    /// <summary>
    /// Global query filters are bypassed, so bulk items those filters would hide are still
    /// recognised as trays.
    /// </summary>
    private async Task<HashSet<Guid>> TraysAsync(IQueryable<Guid> goldItemIds, CancellationToken ct)
        => (await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking().IgnoreQueryFilters()
            .Where(g => g.IsBulkItem && goldItemIds.Contains(g.Id))
            .Select(g => g.Id)
            .ToListAsync(ct)).ToHashSet();

    public async Task<InvoicesLaborSummaryDto> Handle(GetInvoicesLaborSummaryQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var query = Filtered(request.SearchTerm, request.StartDate, request.EndDate);
        // The invoices are loaded here with their items, while query is reused below as a
        // subquery, so the filter runs again inside those lookups.
        var invoices = await query.Include(x => x.SaleItems).ToListAsync(cancellationToken);

        // Only non-returned items are looked up, but items of returned invoices are still
        // included; the loop below skips those invoices.
        var soldIds = query.SelectMany(x => x.SaleItems).Where(i => !i.IsReturned).Select(i => i.GoldItemId);
        var supplier = await SupplierLaborAsync(soldIds, cancellationToken);
        var trays = await TraysAsync(soldIds, cancellationToken);

        var totals = new LaborProfitTotals();
        decimal netSales = 0m;
        foreach (var inv in invoices)
        {
            // Net sales are added before the returned check, so returned invoices still contribute
            // their ActiveGrandTotal here.
            netSales += inv.ActiveGrandTotal;
            if (inv.IsReturned) continue;
            foreach (var item in inv.SaleItems.Where(i => !i.IsReturned))
            {
                // An item with no positive supplier labor row gets null amount and currency.
                var hasLabor = supplier.TryGetValue(item.GoldItemId, out var labor);
                totals.Add(
                    customerLabor: item.LaborCost,
                    isTray: trays.Contains(item.GoldItemId),
                    supplierAmount: hasLabor ? labor.Amount : null,
                    supplierCurrency: hasLabor ? labor.Currency : null);
            }
        }
        return new InvoicesLaborSummaryDto(netSales, totals);
    }

    public async Task<InvoiceDetailsDto> Handle(GetInvoiceDetailsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var invoice = await _unitOfWork.Repository<Invoice>()
            .Query().AsNoTracking()
            .Include(x => x.SaleItems)
                .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

        // Returns null despite the non-nullable return type when no invoice has that id.
        if (invoice == null) return null!;
        
        var goldItemIds = invoice.SaleItems.Select(x => x.GoldItemId).ToList();
        // This lookup keeps the global query filters, so a filtered-out gold item falls back to
        // the defaults used below.
        var goldItems = await _unitOfWork.Repository<GoldItem>()
            .Query().AsNoTracking()
            .Where(x => goldItemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.ItemType, x.ProductName })
            .ToListAsync(cancellationToken);

        var goldItemInfoById = goldItems.ToDictionary(
            x => x.Id, 
            x => (x.ItemType, ProductName: x.ProductName ?? "غير محدد")
        );

        // مقدّمو الخدمة: قيمة مجرّدة بالعملة الأصلية + المجموع بالدينار وبالدولار (مشتقّ).
        var soldIds = _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => x.Id == invoice.Id)
            .SelectMany(x => x.SaleItems)
            .Select(i => i.GoldItemId);
        // Unlike the summary, this id query includes returned items, so every line of the invoice
        // counts toward the supplier totals.
        var supplier = await SupplierLaborAsync(soldIds, cancellationToken);
        var trays = await TraysAsync(soldIds, cancellationToken);

        var totals = new LaborProfitTotals();
        foreach (var item in invoice.SaleItems)
        {
            var hasLabor = supplier.TryGetValue(item.GoldItemId, out var labor);
            totals.Add(
                customerLabor: item.LaborCost,
                isTray: trays.Contains(item.GoldItemId),
                supplierAmount: hasLabor ? labor.Amount : null,
                supplierCurrency: hasLabor ? labor.Currency : null);
        }

        var items = invoice.SaleItems.Select(x =>
        {
            // These defaults apply when the gold item was not found by the lookup above.
            string productName = "غير محدد";
            string itemType = "مصاغ ذهبي";

            if (goldItemInfoById.TryGetValue(x.GoldItemId, out var val))
            {
                productName = val.ProductName;
                itemType = val.ItemType;
            }

            return new InvoiceLineItemDto(
                productName,
                itemType,
                x.Barcode,
                x.Karat,
                x.Weight,
                x.GoldValue,
                x.LaborCost,
                x.StoneCost,
                x.TotalAmount
            );
        }).ToList();

        // Only the supplier labor totals in dinar and dollar are taken from LaborProfitTotals; the
        // other figures come from the stored invoice.
        return new InvoiceDetailsDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.CustomerName,
            invoice.CustomerPhone,
            invoice.TotalGoldValue,
            invoice.TotalLabor,
            invoice.TotalVAT,
            invoice.DiscountAmount,
            invoice.GrandTotal,
            items,
            totals.SupplierLaborIQD,
            totals.SupplierLaborUSD
        );
    }
}
