using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// The Intelligent Accounting Engine.
/// Handles auto-posting logic for Trade-ins, Repairs, Payroll, and Scrap Gold.
/// </summary>
public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Records the receipt of manufacturing output from a workshop into the main inventory.
    /// Capitalizes labor costs and raw material transfer in pure-gold weight (1300, 1320).
    /// </summary>
    public async Task RecordManufacturingReceiptAsync(Domain.Entities.ManufacturingReceipt receipt, Guid? workshopId, CancellationToken ct, int? wipKarat = null, decimal? wipPurity = null, decimal? wipWeight = null)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                receipt.ReceivedItemBarcode,
                $"استلام بضاعة مصنعة (أمر {receipt.ManufacturingOrderId})",
                "Manufacturing");

            // 1. Capitalize labor cost (Dr. 1300, Cr. 2100)
            if (receipt.LaborCost > 0)
            {
                journalEntry.AddLine(
                    await GetAccountIdAsync("1300", ct), // Gold Inventory - Trading
                    receipt.LaborCost, 0, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "رسملة أجور تصنيع - " + receipt.ReceivedItemBarcode);

                journalEntry.AddLine(
                    await GetAccountIdAsync("2100", ct), // Supplier Advances / Workshop Payables
                    0, receipt.LaborCost, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "أجور تصنيع فعلية مستحقة للورشة - " + receipt.ReceivedItemBarcode,
                    workshopId);
            }

            // 2. Raw material transfer/receiving (Dr. 1300, Cr. 1320)
            var totalWeight = receipt.ReceivedWeight;
            var karat = receipt.Karat;
            var purity = receipt.Purity;

            journalEntry.AddLine(
                await GetAccountIdAsync("1300", ct), // Gold Inventory - Trading (inflow)
                0, 0, 0, 0, 0, 0, totalWeight, 0, karat, purity,
                $"استلام ذهب من الورشة - أمر {receipt.ManufacturingOrderId}");

            // Credit 1320 (WIP). When the receipt carries the WIP's actual karat/purity/weight,
            // those are used; otherwise the weight is derived from the receipt's purity.
            var creditKarat = wipKarat ?? karat;
            // A WIP purity of zero or below is treated as absent, which prevents dividing by zero
            // in ToWipWeight. A WIP weight, when supplied, wins over the derived one.
            var creditPurity = wipPurity is > 0 ? wipPurity.Value : purity;
            // The derived credit weight converts the received weight from the receipt purity into
            // the WIP purity, so 1320 is relieved in its own karat.
            var creditWeight = wipWeight ?? ToWipWeight(totalWeight, purity, creditPurity);

            journalEntry.AddLine(
                await GetAccountIdAsync("1320", ct), // Gold Inventory - WIP (outflow)
                0, 0, 0, 0, 0, 0, 0, creditWeight, creditKarat, creditPurity,
                $"استلام ذهب من الورشة - أمر {receipt.ManufacturingOrderId}");

            // 3. Rounding adjustments to balance
            journalEntry.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records actual labor settlement/payment to manufacturing workshop when order is settled.
    /// </summary>
    public async Task RecordManufacturingSettlementAsync(Domain.Entities.ManufacturingOrder order, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            // The estimated labour booked to 5500 at issue is cleared against the workshop (2100).
            // The gold itself leaves 1320 through the receipt and waste postings of the order.
            await ProcessManufacturingLaborCloseoutAsync(order, token);
        }, ct);
    }

    /// <summary>
    /// Records staff loan issuance.
    /// Debit 1210 (Staff Loans/Receivables), Credit 1100 (Cash).
    /// </summary>
    public async Task RecordStaffLoanIssueAsync(Domain.Entities.Employee employee, decimal amount, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                $"LOAN-{DateTime.UtcNow.Ticks % 1000000}",
                $"إصدار سلفة للموظف: {employee.FullName}",
                "HR");

            journalEntry.AddLine(
                await GetAccountIdAsync("1210", ct), // Staff Loans Receivable
                amount, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"سلفة موظف: {employee.FullName}",
                employee.Id);

            journalEntry.AddLine(
                await GetAccountIdAsync("1100", ct), // Cash
                0, amount, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"سحب سلفة من الصندوق");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records staff loan repayment.
    /// Debit 1100 (Cash), Credit 1210 (Staff Loans/Receivables).
    /// </summary>
    public async Task RecordStaffLoanRepaymentAsync(Domain.Entities.Employee employee, decimal amount, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                $"REPAY-{DateTime.UtcNow.Ticks % 1000000}",
                $"سداد سلفة للموظف: {employee.FullName}",
                "HR");

            journalEntry.AddLine(
                await GetAccountIdAsync("1100", ct), // Cash
                amount, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"استرداد سلفة نقدا?");

            journalEntry.AddLine(
                await GetAccountIdAsync("1210", ct), // Staff Loans Receivable
                0, amount, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"سداد سلفة موظف: {employee.FullName}",
                employee.Id);

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records monthly staff salary payment.
    /// Debit 5210 (Salaries Expense), Credit 1210 (Deduct Loans), Credit 1100 (Cash).
    /// </summary>
    public async Task RecordSalaryPaymentAsync(Domain.Entities.Employee employee, decimal totalSalary, decimal loanDeducted, decimal netPaid, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                $"SAL-{DateTime.Now:yyyyMM}-{employee.Id.ToString().Substring(0, 4)}",
                $"دفع راتب الموظف: {employee.FullName}",
                "HR");

            journalEntry.AddLine(
                await GetAccountIdAsync("5210", ct), // Salaries Expense
                totalSalary, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"راتب ومكافآت: {employee.FullName}");

            // A zero loan deduction or zero net pay drops that credit. ValidateBalance then
            // requires totalSalary to equal the posted credits.
            if (loanDeducted > 0)
            {
                journalEntry.AddLine(
                    await GetAccountIdAsync("1210", ct), // Staff Loans Receivable
                    0, loanDeducted, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"خصم سلفة من الراتب: {employee.FullName}",
                    employee.Id);
            }

            if (netPaid > 0)
            {
                journalEntry.AddLine(
                    await GetAccountIdAsync("1100", ct), // Cash
                    0, netPaid, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"دفع الراتب نقدا? من الصندوق");
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records repair/maintenance payment collection.
    /// </summary>
    public async Task RecordRepairRevenueAsync(string orderNumber, string customerName, decimal amount, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            // A non-positive amount returns inside the transaction without posting anything.
            if (amount <= 0) return;

            var journalEntry = new Domain.Entities.JournalEntry(
                $"REP-{orderNumber}",
                $"إيرادات صيانة مجوهرات: {customerName}",
                "Repair");

            journalEntry.AddLine(
                await GetAccountIdAsync("1100", ct), // Cash
                amount, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"مقبوضات صيانة: {customerName}");

            journalEntry.AddLine(
                await GetAccountIdAsync("4301", ct), // Repair Revenue
                0, amount, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"إيرادات صيانة مجوهرات: {orderNumber}");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records off-balance-sheet (statistical) gold custody balances for items received for repair.
    /// Debit 9100 (Memorandum Assets), Credit 9200 (Memorandum Liabilities).
    /// </summary>
    public async Task RecordRepairAssetCustodyAsync(string orderNumber, string customerName, decimal weight, int karat, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            // The custody accounts 9100/9200 hold weight only. No money moves for items held for
            // repair.
            if (weight <= 0) return;

            var purity = GoldHelper.GetPurity(karat);

            var journalEntry = new Domain.Entities.JournalEntry(
                $"REP-AST-{orderNumber}",
                $"Custody Asset for Repair: {customerName}",
                "RepairCustody");

            journalEntry.AddLine(
                await GetAccountIdAsync("9100", ct),
                0, 0, 0, 0, 0, 0, weight, 0,
                karat, purity,
                $"Asset Receipt: {customerName}");

            journalEntry.AddLine(
                await GetAccountIdAsync("9200", ct),
                0, 0, 0, 0, 0, 0, 0, weight,
                karat, purity,
                $"Asset Liability: {orderNumber}");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Releases off-balance-sheet custody balances when customer pick-up collects the gold.
    /// </summary>
    public async Task ReleaseRepairAssetCustodyAsync(string orderNumber, string customerName, decimal weight, int karat, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            if (weight <= 0) return;

            var purity = GoldHelper.GetPurity(karat);

            var journalEntry = new Domain.Entities.JournalEntry(
                $"REP-REL-{orderNumber}",
                $"Custody Asset Release: {customerName}",
                "RepairCustodyRelease");

            // This mirrors RecordRepairAssetCustodyAsync with the sides swapped. Weight and karat
            // must match the original custody to clear it.
            journalEntry.AddLine(
                await GetAccountIdAsync("9200", ct),
                0, 0, 0, 0, 0, 0, weight, 0,
                karat, purity,
                $"Asset Liability Reversal: {orderNumber}");

            journalEntry.AddLine(
                await GetAccountIdAsync("9100", ct),
                0, 0, 0, 0, 0, 0, 0, weight,
                karat, purity,
                $"Asset Release: {customerName}");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records a composite sale invoice with proper balancing of all payment/exchange sources.
    /// </summary>
    public async Task RecordCompositeSaleAsync(
        Domain.Entities.Invoice invoice,
        decimal cashPaid,
        decimal totalScrapWeight,
        int scrapKarat,
        decimal scrapPurity,
        decimal scrapValueIQD,
        decimal currencyValueUSD,
        decimal currencyValueUSD_IQD,
        decimal currencyValueEUR,
        decimal currencyValueEUR_IQD,
        decimal allowance,
        CancellationToken ct,
        IReadOnlyList<ScrapLedgerLine>? scrapLines = null)
    {
        await ExecuteInTransactionAsync(async (cancellationToken) =>
        {
            // The cash paid is booked to the cash account; the posting itself splits currencies,
            // scrap, allowance and the customer balance.
            await CreateJournalForCompositeSaleAsync(
                invoice,
                cashPaid, 0m, 0m,
                cashPaid,
                totalScrapWeight,
                scrapValueIQD,
                scrapKarat,
                scrapPurity,
                allowance,
                currencyValueUSD,
                currencyValueUSD_IQD,
                currencyValueEUR,
                currencyValueEUR_IQD,
                cancellationToken,
                scrapLines?.ToList());
        }, ct);
    }

    /// <summary>
    /// Records direct cash purchase of scrap gold from customer (Standalone Purchase).
    /// Debit Scrap Gold Inventory (weight), 1402 (Gold Clearing) for cash, Credit 1100 (Cash).
    /// </summary>
    public async Task RecordScrapPurchaseAsync(Domain.Entities.ScrapGoldTransaction transaction, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                $"SCRP-{DateTime.UtcNow:yyyyMMddHHmmss}",
                $"شراء ذهب كسر من: {transaction.CustomerName}",
                "ScrapPurchase");

            // 1402 is weight-credited and money-debited, so it carries the offsetting side of both
            // the gold and the cash legs.
            var clearingAccountId = await GetAccountIdAsync("1402", ct);
            
            // Debit Scrap Gold Inventory for the weight
            journalEntry.AddLine(
                await GetOrCreateScrapGoldAccountIdAsync(ct),
                0, 0, 0, 0, 0, 0,
                transaction.GrossWeight, 0, transaction.EstimatedKarat, transaction.Purity,
                $"شراء كسر ({transaction.EstimatedKarat}K) - {transaction.CustomerName}");

            // Credit Gold Clearing for weight
            journalEntry.AddLine(
                clearingAccountId,
                0, 0, 0, 0, 0, 0,
                0, transaction.GrossWeight, transaction.EstimatedKarat, transaction.Purity,
                $"تسوية وزن الشراء للكسر - {transaction.CustomerName}");

            // Debit Gold Clearing (1402)
            journalEntry.AddLine(
                clearingAccountId,
                transaction.PurchasePrice, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"تسوية نقدية لشراء الذهب - {transaction.CustomerName}");

            // Credit Cash (1100)
            journalEntry.AddLine(
                await GetAccountIdAsync("1100", ct),
                0, transaction.PurchasePrice, 0, 0, 0, 0, 0, 0,
                21, 875m,
                $"دفع قيمة شراء كسر - {transaction.CustomerName}");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records a trade-in settlement event involving sales of consignment, scrap, and monetary payments.
    /// </summary>
    public async Task RecordTradeInAsync(Domain.Entities.TradeInReceipt receipt, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new Domain.Entities.JournalEntry(
                $"TRD-{receipt.ReceiptNumber}",
                $"عملية استبدال/مقاصة للعميل: {receipt.CustomerName}",
                "TradeIn");

            var customerAccountId = await GetAccountIdAsync("1200", ct);
            var clearingAccountId = await GetAccountIdAsync("1402", ct);
            var cashAccountId = await GetAccountIdAsync("1100", ct);

            // 1. Sales of gold (Dr 1200 Customer AR, Cr 1402 Clearing, Cr 4200 Labor/Stone Revenue)
            journalEntry.AddLine(
                customerAccountId,
                receipt.TotalPurchaseValue, 0, 0, 0, 0, 0, 0, 0,
                21, 875m,
                "مبيعات ذهب (مقاصة) - " + receipt.CustomerName,
                receipt.CustomerId);

            // Credit Clearing only for retail gold attributable to scrap (total purchase gold cost less labor/stones).
            decimal scrapCostIqd = receipt.TotalPurchaseValue - receipt.TotalLaborValue;
            if (scrapCostIqd > 0m)
            {
                journalEntry.AddLine(
                    clearingAccountId,
                    0, scrapCostIqd, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "قيمة الذهب المباع (مقاصة، مركز الذهب) - " + receipt.CustomerName);
            }

            if (receipt.TotalLaborValue > 0)
            {
                // Credit labor revenues from stone and making sales line items
                journalEntry.AddLine(
                    await GetAccountIdAsync("4200", ct),
                    0, receipt.TotalLaborValue, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "إيراد أجور/أحجار (مقاصة) - " + receipt.CustomerName);
            }

            // Discount is the remaining margin after subtracting scrap retail value and money settlement.
            decimal discount = receipt.TotalPurchaseValue - receipt.TotalScrapValue - receipt.NetSettlement;
            if (discount > 0)
            {
                journalEntry.AddLine(
                    await GetAccountIdAsync("5400", ct),
                    discount, 0, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "خصم مسموح به (استبدال) - " + receipt.CustomerName);

                // Reduce customer balance by discount
                journalEntry.AddLine(
                    customerAccountId,
                    0, discount, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "تخفيض فاتورة الاستبدال - " + receipt.CustomerName,
                    receipt.CustomerId);
            }

            // Outgoing items are posted through AddSoldGoldLinesAsync, while incoming ones become
            // scrap inventory grouped by karat and purity.
            await AddSoldGoldLinesAsync(
                journalEntry,
                receipt.Items
                    .Where(x => !x.IsIncoming)
                    .Select(x => (x.Weight, x.Karat, x.Purity)),
                " - " + receipt.CustomerName,
                ct);

            // 2. Incoming Scrap Gold (Dr Scrap Gold Inventory weight, Cr 1402 Clearing weight)
            // Separate scrap records into individual bullion balance places based on karat type
            var scrapGroups = receipt.Items
                .Where(x => x.IsIncoming)
                .GroupBy(x => new { x.Karat, x.Purity });
            
            var scrapInventoryAccountId = await GetOrCreateScrapGoldAccountIdAsync(ct);
            foreach (var group in scrapGroups)
            {
                var groupWeight = group.Sum(x => x.Weight);
                if (groupWeight > 0)
                {
                    journalEntry.AddLine(
                        scrapInventoryAccountId,
                        0, 0, 0, 0, 0, 0, groupWeight, 0,
                        group.Key.Karat, group.Key.Purity,
                        $"استلام ذهب كسر (مقاصة عيار {group.Key.Karat}) - {receipt.CustomerName}");

                    journalEntry.AddLine(
                        clearingAccountId,
                        0, 0, 0, 0, 0, 0, 0, groupWeight,
                        group.Key.Karat, group.Key.Purity,
                        $"تسوية وزن كسر (مقاصة عيار {group.Key.Karat}) - {receipt.CustomerName}");
                }
            }

            // 3. Monetary settlement (Payment Logs)
            if (receipt.TotalScrapValue > 0)
            {
                journalEntry.AddLine(
                    clearingAccountId,
                    receipt.TotalScrapValue, 0, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "تسوية نقدية لكسر (مقاصة) - " + receipt.CustomerName);

                journalEntry.AddLine(
                    customerAccountId,
                    0, receipt.TotalScrapValue, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    "سداد قيمة مبيعات بواسطة كسر - " + receipt.CustomerName,
                    receipt.CustomerId);
            }

            if (receipt.AmountPaid > 0)
            {
                // The sign of NetSettlement chooses the direction of the cash. With a zero
                // settlement, the amount paid posts nothing.
                if (receipt.NetSettlement > 0)
                {
                    // Receive hard cash from customer to settle gold debt
                    journalEntry.AddLine(
                        cashAccountId,
                        receipt.AmountPaid, 0, 0, 0, 0, 0, 0, 0,
                        21, 875m,
                        "استلام نقدي من الزبون (فرق مقاصة) - " + receipt.CustomerName);

                    journalEntry.AddLine(
                        customerAccountId,
                        0, receipt.AmountPaid, 0, 0, 0, 0, 0, 0,
                        21, 875m,
                        "تسديد الزبون لفرق المقاصة - " + receipt.CustomerName,
                        receipt.CustomerId);
                }
                else if (receipt.NetSettlement < 0)
                {
                    // Pay cash to the customer for the settlement difference
                    journalEntry.AddLine(
                        customerAccountId,
                        receipt.AmountPaid, 0, 0, 0, 0, 0, 0, 0,
                        21, 875m,
                        "دفع نقدي للزبون (فرق مقاصة) - " + receipt.CustomerName,
                        receipt.CustomerId);

                    journalEntry.AddLine(
                        cashAccountId,
                        0, receipt.AmountPaid, 0, 0, 0, 0, 0, 0,
                        21, 875m,
                        "تسديد فرق المقاصة للزبون - " + receipt.CustomerName);
                }
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }
}
