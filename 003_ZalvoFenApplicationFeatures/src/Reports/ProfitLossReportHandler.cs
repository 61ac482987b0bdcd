using ZalvoFen.Application.Common;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Handling part of <see cref="ProfitLossReportHandler"/>. Turnover and counts come from the
/// documents dated in the range; the profit lines come from the revenue and loss accounts. Gold
/// value passes through a sale, so the profit of sales is margin plus labour less discounts.
/// </summary>
public partial class ProfitLossReportHandler
{
    public async Task<ProfitLossDto> Handle(GetProfitLossReportQuery request, CancellationToken cancellationToken)
    {
        // Checked before any data is read.
        _auth.RequireRole(UserRole.Admin);

        // Whole business days, end inclusive.
        var (start, end) = BusinessClock.ReportRangeUtc(request.StartDate, request.EndDate);

        var invoices = await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= start && x.InvoiceDate <= end)
            .Select(x => new { x.GrandTotal, x.TotalVAT })
            .ToListAsync(cancellationToken);

        var purchases = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= start && x.InvoiceDate <= end)
            .ToListAsync(cancellationToken);

        var expenses = await _unitOfWork.Repository<Expense>().Query()
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.ExpenseDate >= start && x.ExpenseDate <= end)
            .Select(x => x.Amount)
            .ToListAsync(cancellationToken);

        var accountCodes = new[]
        {
            AccountCodes.SalesRevenue, AccountCodes.LaborRevenue, AccountCodes.OtherRevenue,
            AccountCodes.RepairRevenue, AccountCodes.InventoryGainRevenue, AccountCodes.CashSurplusRevenue,
            AccountCodes.SalesDiscount, AccountCodes.InventoryLossExpense, AccountCodes.CashShortageExpense
        };

        var lines = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(x => accountCodes.Contains(x.Account.AccountCode)
                     && x.JournalEntry.EntryDate >= start && x.JournalEntry.EntryDate <= end)
            .Select(x => new { x.Account.AccountCode, x.DebitIQD, x.CreditIQD, x.DebitGold, x.CreditGold, x.Karat })
            .ToListAsync(cancellationToken);

        // Net debit per account in dinars. A line booked in grams only (for example shrinkage) is
        // valued at today's price for its karat; a line with a dinar amount is taken as it is.
        var prices = new Dictionary<int, decimal>();
        var netDebit = new Dictionary<string, decimal>();
        foreach (var line in lines)
        {
            decimal amount = line.DebitIQD - line.CreditIQD;
            decimal grams = line.DebitGold - line.CreditGold;
            if (line.DebitIQD == 0 && line.CreditIQD == 0 && grams != 0)
            {
                if (!prices.TryGetValue(line.Karat, out var price))
                {
                    price = await _goldPriceService.GetCurrentPricePerGramAsync(line.Karat);
                    prices[line.Karat] = price;
                }
                amount = grams * price;
            }
            netDebit[line.AccountCode] = netDebit.GetValueOrDefault(line.AccountCode) + amount;
        }

        // Revenue accounts carry a credit balance, loss accounts a debit balance.
        decimal Revenue(string code) => -netDebit.GetValueOrDefault(code);
        decimal Loss(string code) => netDebit.GetValueOrDefault(code);

        decimal profitMarginRevenue = Revenue(AccountCodes.SalesRevenue);
        decimal laborRevenue = Revenue(AccountCodes.LaborRevenue);
        decimal salesDiscounts = Loss(AccountCodes.SalesDiscount);
        decimal otherRevenue = Revenue(AccountCodes.OtherRevenue);
        decimal repairRevenue = Revenue(AccountCodes.RepairRevenue);
        decimal inventoryGain = Revenue(AccountCodes.InventoryGainRevenue);
        decimal cashSurplus = Revenue(AccountCodes.CashSurplusRevenue);
        decimal inventoryLoss = Loss(AccountCodes.InventoryLossExpense);
        decimal cashShortage = Loss(AccountCodes.CashShortageExpense);

        decimal totalExpenses = expenses.Sum();
        decimal grossProfit = profitMarginRevenue + laborRevenue - salesDiscounts;
        decimal netProfit = grossProfit + otherRevenue + repairRevenue + inventoryGain + cashSurplus
                          - totalExpenses - inventoryLoss - cashShortage;

        return new ProfitLossDto(
            TotalSalesRevenue: invoices.Sum(x => x.GrandTotal),
            TotalPurchaseCosts: purchases.Sum(x => x.TotalAmountIQD),
            TotalExpenses: totalExpenses,
            GrossProfit: grossProfit,
            NetProfit: netProfit,
            TotalLaborRevenue: laborRevenue,
            TotalVATCollected: invoices.Sum(x => x.TotalVAT),
            InvoiceCount: invoices.Count,
            PurchaseCount: purchases.Count,
            ExpenseCount: expenses.Count)
        {
            OtherRevenue = otherRevenue,
            RepairRevenue = repairRevenue,
            ProfitMarginRevenue = profitMarginRevenue,
            InventoryGain = inventoryGain,
            CashSurplus = cashSurplus,
            SalesDiscounts = salesDiscounts,
            InventoryLoss = inventoryLoss,
            CashShortage = cashShortage
        };
    }
}
