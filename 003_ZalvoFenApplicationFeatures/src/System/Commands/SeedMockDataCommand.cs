/*
 * Fills an empty database with sample gold items, suppliers, metal accounts, invoices and journal
 * entries, for admins only. Each kind of record is checked separately and added only when its
 * table is still empty, so a second run adds nothing already present. All inserts run inside one
 * serializable transaction that is saved and committed at the end, or rolled back on any
 * exception. Invoice totals are set through reflection, and the journal entries are written only
 * when the chart of accounts already holds the four account codes they post to.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using System.Linq;
 
namespace ZalvoFen.Application.Features.SystemAdmin.Commands;

public class SeedMockDataCommand : IRequest<bool>
{
}

public class SeedMockDataCommandHandler : IRequestHandler<SeedMockDataCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public SeedMockDataCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    /// <summary>
    /// Looks the property up by name on the runtime type, among public and non-public instance
    /// properties. If no property has that name, prop is null and the call does nothing, so a
    /// misspelled name leaves the value unset without an error.
    /// </summary>
    private void SetPrivate(object target, string propertyName, object value)
    {
        var prop = target.GetType().GetProperty(propertyName, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance);
        prop?.SetValue(target, value);
    }

    /// <summary>
    /// Returns true once everything is committed; every failure leaves through the rethrow below,
    /// so false is never returned.
    /// </summary>
    public async Task<bool> Handle(SeedMockDataCommand request, CancellationToken cancellationToken)
    {
        // The role check runs before any repository is touched or a transaction is opened.
        _auth.RequireRole(UserRole.Admin);

        // Serializable isolation keeps the "table is empty" checks below and the inserts that
        // follow them in one consistent view.
        await _unitOfWork.BeginTransactionAsync(global::System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            var itemsRepo = _unitOfWork.Repository<GoldItem>();
            var existingItems = await itemsRepo.GetAllAsync();
            // Seeding is all or nothing per table: a single existing item skips all five samples.
            if (existingItems.Count == 0)
            {
                // Purity is karat over 24 in thousandths, e.g. 21/24 = 0.875 gives 875, 18/24 =
                // 0.75 gives 750, and 22/24 ≈ 0.9167 gives 916. Every sample has equal gross and
                // net weight, no stone cost and one piece.
                var mockItems = new List<GoldItem>
                {
                    new GoldItem(
                        barcode: "GOLD-21K-001",
                        productName: "طقم ذهب 21 - تركي ثقيل",
                        itemType: "Set",
                        karat: 21,
                        purity: 875m,
                        grossWeight: 45.5m,
                        netWeight: 45.5m,
                        laborCost: 5.5m,
                        profitMargin: 0m,
                        supplierName: "مورد 1",
                        stoneCost: 0m,
                        pieceCount: 1),

                    new GoldItem(
                        barcode: "GOLD-21K-002",
                        productName: "خاتم ذهب 21 - خليجي",
                        itemType: "Ring",
                        karat: 21,
                        purity: 875m,
                        grossWeight: 6.2m,
                        netWeight: 6.2m,
                        laborCost: 4.0m,
                        profitMargin: 0m,
                        supplierName: "مورد 1",
                        stoneCost: 0m,
                        pieceCount: 1),

                    new GoldItem(
                        barcode: "GOLD-18K-001",
                        productName: "سوار 18K - إيطالي",
                        itemType: "Bracelet",
                        karat: 18,
                        purity: 750m,
                        grossWeight: 12.3m,
                        netWeight: 12.3m,
                        laborCost: 8.0m,
                        profitMargin: 0m,
                        supplierName: "مورد 2",
                        stoneCost: 0m,
                        pieceCount: 1),

                    new GoldItem(
                        barcode: "GOLD-21K-003",
                        productName: "قلادة ذهب 21",
                        itemType: "Necklace",
                        karat: 21,
                        purity: 875m,
                        grossWeight: 22.1m,
                        netWeight: 22.1m,
                        laborCost: 5.0m,
                        profitMargin: 0m,
                        supplierName: "مورد 1",
                        stoneCost: 0m,
                        pieceCount: 1),

                    new GoldItem(
                        barcode: "GOLD-22K-001",
                        productName: "أساور 22K - هندي",
                        itemType: "Bracelet",
                        karat: 22,
                        purity: 916m,
                        grossWeight: 30.0m,
                        netWeight: 30.0m,
                        laborCost: 3.5m,
                        profitMargin: 0m,
                        supplierName: "مورد 3",
                        stoneCost: 0m,
                        pieceCount: 1)
                };

                foreach (var item in mockItems)
                {
                    await itemsRepo.AddAsync(item);
                }
            }

            var suppliersRepo = _unitOfWork.Repository<Supplier>();
            var existingSuppliers = await suppliersRepo.GetAllAsync();
            // Suppliers are checked on their own, so they are seeded even when gold items already
            // existed.
            if (existingSuppliers.Count == 0)
            {
                await suppliersRepo.AddAsync(new Supplier("شركة الذهب الخالص", "07701111111", "بغداد"));
                await suppliersRepo.AddAsync(new Supplier("مجوهرات دبي", "07902222222", "الإمارات"));
            }

            var customersRepo = _unitOfWork.Repository<MetalAccount>();
            var existingCustomers = await customersRepo.GetAllAsync();
            // The two accounts differ in their second argument ("Customer" versus "Merchant") and
            // carry different opening figures, including negative ones for the merchant.
            if (existingCustomers.Count == 0)
            {
                await customersRepo.AddAsync(new MetalAccount("الزبون: أحمد محمد", "Customer", 21, 875m, 1000000m, 0m));
                await customersRepo.AddAsync(new MetalAccount("التاجر: شركة الذهب", "Merchant", 21, 875m, -2000m, -50.5m));
            }

            // === إضافة فواتير وهمية وقيود يومية ===
            var invoiceRepo = _unitOfWork.Repository<Invoice>();
            var existingInvoices = await invoiceRepo.GetAllAsync();
            // Only when no invoice exists are both sample invoices created; a single existing
            // invoice skips both.
            if (existingInvoices.Count == 0)
            {
                var invoice1 = new Invoice("INV-0001", "أحمد محمد", "07801234567", null);
                // The invoice properties are set through SetPrivate rather than through the
                // constructor, which takes only number, name, phone and a null fourth value.
                SetPrivate(invoice1, "InvoiceDate", DateTime.UtcNow.AddDays(-5));
                // The figures are consistent: 1,200,000 gold value + 300,000 labor − 50,000
                // discount = 1,450,000, which is also the amount paid.
                SetPrivate(invoice1, "GrandTotal", 1450000m);
                SetPrivate(invoice1, "AmountPaid", 1450000m);
                SetPrivate(invoice1, "TotalGoldValue", 1200000m);
                SetPrivate(invoice1, "TotalLabor", 300000m);
                SetPrivate(invoice1, "DiscountAmount", 50000m);

                // The cash invoice has an empty phone and no discount; 2,000 gold value + 500
                // labor = 2,500 grand total and paid.
                var invoice2 = new Invoice("INV-0002", "عميل نقدي", "", null);
                SetPrivate(invoice2, "InvoiceDate", DateTime.UtcNow.AddDays(-2));
                SetPrivate(invoice2, "GrandTotal", 2500m);
                SetPrivate(invoice2, "AmountPaid", 2500m);
                SetPrivate(invoice2, "TotalGoldValue", 2000m);
                SetPrivate(invoice2, "TotalLabor", 500m);

                await invoiceRepo.AddAsync(invoice1);
                await invoiceRepo.AddAsync(invoice2);
            }

            // All chart rows are loaded and then searched in memory by account code.
            var accounts = await _unitOfWork.Repository<ChartOfAccount>().GetAllAsync();
            // When a code is missing, its id stays empty and no sample journals are written.
            var cashAccId = accounts.FirstOrDefault(a => a.AccountCode == AccountCodes.Cash)?.Id ?? Guid.Empty;
            var discountAccId = accounts.FirstOrDefault(a => a.AccountCode == AccountCodes.SalesDiscount)?.Id ?? Guid.Empty;
            var salesAccId = accounts.FirstOrDefault(a => a.AccountCode == AccountCodes.SalesRevenue)?.Id ?? Guid.Empty;
            var laborAccId = accounts.FirstOrDefault(a => a.AccountCode == AccountCodes.LaborRevenue)?.Id ?? Guid.Empty;

            var journalRepo = _unitOfWork.Repository<JournalEntry>();
            var existingJournals = await journalRepo.GetAllAsync();
            // Journals are checked independently of invoices, so sample invoices can exist without
            // sample journals when the account codes are absent.
            if (existingJournals.Count == 0 && cashAccId != Guid.Empty && discountAccId != Guid.Empty
                && salesAccId != Guid.Empty && laborAccId != Guid.Empty)
            {
                // The amounts sit in two positions: the first amount argument holds 1,450,000 +
                // 50,000 = 1,500,000, and the second holds 1,200,000 + 300,000 = 1,500,000, so
                // both sides total the same.
                var je1 = new JournalEntry("INV-0001", "مبيعات فاتورة رقم INV-0001", "Sales");
                je1.AddLine(cashAccId, 1450000m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 21, 875m, "الصندوق");
                je1.AddLine(discountAccId, 50000m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 21, 875m, "خصم مسموح به");
                je1.AddLine(salesAccId, 0m, 1200000m, 0m, 0m, 0m, 0m, 0m, 0m, 21, 875m, "إيرادات مبيعات");
                je1.AddLine(laborAccId, 0m, 300000m, 0m, 0m, 0m, 0m, 0m, 0m, 21, 875m, "إيرادات أجور");



                // This entry uses the third and fourth amount arguments instead: 2,500 in the
                // third against 2,000 + 500 = 2,500 in the fourth, mirroring invoice INV-0002.
                var je2 = new JournalEntry("INV-0002", "مبيعات فاتورة رقم INV-0002", "Sales");
                je2.AddLine(cashAccId, 0m, 0m, 2500m, 0m, 0m, 0m, 0m, 0m, 21, 875m, "الصندوق USD");
                je2.AddLine(salesAccId, 0m, 0m, 0m, 2000m, 0m, 0m, 0m, 0m, 21, 875m, "إيرادات مبيعات USD");
                je2.AddLine(laborAccId, 0m, 0m, 0m, 500m, 0m, 0m, 0m, 0m, 21, 875m, "إيرادات أجور USD");

                await journalRepo.AddAsync(je1);
                await journalRepo.AddAsync(je2);
            }

            // Saving comes before the commit so that the pending inserts are written inside the
            // transaction opened above.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return true;
        }
        catch
        {
            // Any exception, including a cancelled token, undoes every insert from this run before
            // being rethrown.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
