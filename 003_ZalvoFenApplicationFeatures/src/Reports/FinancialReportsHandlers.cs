/*
 * Builds an admin-only financial summary for a date range by running several separate read queries
 * through the unit of work and folding each result in memory into one FinancialSummaryDto. The
 * requested dates are first turned into a UTC range, and that range filters the sales invoices,
 * cash journal lines, purchase invoices and completed manufacturing orders. Scrap transactions,
 * showroom and scrap items, and the receivables balance are read with no date filter, so they
 * cover all recorded data. Each Handle call reads everything afresh and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public class FinancialReportsHandlers : IRequestHandler<GetFinancialSummaryReportQuery, FinancialSummaryDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public FinancialReportsHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }


    public async Task<FinancialSummaryDto> Handle(GetFinancialSummaryReportQuery request, CancellationToken cancellationToken)
    {
        // The role check comes first, ahead of every query.
        _auth.RequireRole(UserRole.Admin);
        var range = Common.BusinessClock.ReportRangeUtc(request.StartDate, request.EndDate);
        // The record is rebuilt with the UTC bounds so every later filter compares against them;
        // both bounds are inclusive, since the filters use >= and <=.
        request = request with { StartDate = range.UtcStart, EndDate = range.UtcEnd };

        decimal productionLaborCost = 0;
        decimal productionWeightGram = 0;

        var soldInvoices = await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .Where(x => x.InvoiceDate >= request.StartDate && x.InvoiceDate <= request.EndDate)
            .ToListAsync(cancellationToken);
            
        // Labor cost and weight are summed over every sale item of every invoice in range; an
        // invoice with no items adds zero.
        var saleItems = soldInvoices.SelectMany(x => x.SaleItems);
        productionLaborCost = saleItems.Sum(x => x.LaborCost);
        productionWeightGram = saleItems.Sum(x => x.Weight);

        var scrapTransactions = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
            .AsNoTracking()
            .ToListAsync(cancellationToken);
            
        var primaryInventoryHoldings = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == Domain.Enums.LocationStatus.InShowroom)
            .ToListAsync(cancellationToken);
            
        // Adds all scrap transaction weights to the net weight of items now in the showroom, e.g.
        // 40 g of scrap transactions plus 60 g in the showroom gives 100 g.
        decimal scrapAndShowroomWeight = scrapTransactions.Sum(x => x.Weight) + primaryInventoryHoldings.Sum(x => x.NetWeight);

        var cashAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.Cash, cancellationToken);

        List<JournalEntryLine> cashJournalLines = new();
        // With no Cash account the list stays empty, so every cash figure below comes out zero and
        // no recent transactions are listed.
        if (cashAccount != null)
        {
            cashJournalLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .AsNoTracking()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == cashAccount.Id && x.CreatedAt >= request.StartDate && x.CreatedAt <= request.EndDate)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync(cancellationToken);
        }

        decimal vaultCashInflow = cashJournalLines.Sum(x => x.DebitIQD);
        decimal vaultCashOutflow = cashJournalLines.Sum(x => x.CreditIQD);
        // Net flow is debits minus credits, e.g. 500,000 in and 200,000 out gives 300,000.
        decimal vaultCashBalance = vaultCashInflow - vaultCashOutflow;

        // The lines are ordered newest first, so Take(50) keeps the 50 most recent; a line with a
        // positive debit gets the first label and its debit, otherwise the second label and its
        // credit negated, e.g. a credit of 75,000 becomes -75,000.
        var recentTransactions = cashJournalLines.Take(50).Select(x => new VaultTransactionDto(
            x.CreatedAt,
            x.DebitIQD > 0 ? "إيداع" : "سحب",
            x.DebitIQD > 0 ? x.DebitIQD : -x.CreditIQD,
            x.Description
        )).ToList();

        var scrapStatusItems = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking().Where(x => x.LocationStatus == LocationStatus.Scrap).ToListAsync(cancellationToken);
        // Each karat total combines items in Scrap status with scrap transactions of
        // the same karat. Karats other than 18, 21, 22 and 24 appear in no total.
        decimal scrapWeight18k = scrapStatusItems.Where(x => x.Karat == 18).Sum(x => x.NetWeight) + scrapTransactions.Where(x => x.Karat == 18).Sum(x => x.Weight);
        decimal scrapWeight21k = scrapStatusItems.Where(x => x.Karat == 21).Sum(x => x.NetWeight) + scrapTransactions.Where(x => x.Karat == 21).Sum(x => x.Weight);
        decimal scrapWeight22k = scrapStatusItems.Where(x => x.Karat == 22).Sum(x => x.NetWeight) + scrapTransactions.Where(x => x.Karat == 22).Sum(x => x.Weight);
        decimal scrapWeight24k = scrapStatusItems.Where(x => x.Karat == 24).Sum(x => x.NetWeight) + scrapTransactions.Where(x => x.Karat == 24).Sum(x => x.Weight);

        var purchaseInvoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Where(x => x.InvoiceDate >= request.StartDate && x.InvoiceDate <= request.EndDate)
            .ToListAsync(cancellationToken);
        // Profit is the sales GrandTotal sum minus the purchase TotalAmount sum for the same
        // range, e.g. 10,000,000 in sales and 7,500,000 in purchases gives 2,500,000.
        decimal totalPurchases = purchaseInvoices.Sum(x => x.TotalAmount);
        decimal totalSales = soldInvoices.Sum(x => x.GrandTotal);
        decimal grossProfit = totalSales - totalPurchases;

        var completedMfgOrders = await _unitOfWork.Repository<ManufacturingOrder>().Query()
            .Include(x => x.Receipts)
            .Where(x => x.Status == "Completed" && x.CreatedAt >= request.StartDate && x.CreatedAt <= request.EndDate)
            .ToListAsync(cancellationToken);
        // For each order, the loss is the weight sent minus the sum of its receipts' received
        // weights; an order with no receipts counts its full sent weight, e.g. 100 g sent with
        // receipts of 60 g and 38 g gives 2 g.
        decimal manufacturingLoss = completedMfgOrders.Sum(x => x.SentRawWeight - x.Receipts.Sum(r => r.ReceivedWeight));

        var arAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable, cancellationToken);
        decimal accountsReceivable = 0;
        if (arAccount != null)
        {
            // The receivable balance is summed in the database over every journal line of that
            // account, whatever its date.
            accountsReceivable = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => x.AccountId == arAccount.Id)
                .SumAsync(x => x.DebitIQD - x.CreditIQD, cancellationToken);
        }

        // Some fields take values under other names: labor cost fills TotalLaborRevenue, the scrap
        // and showroom weight fills GoldWeightBought, and sales minus purchases fills NetProfit.
        return new FinancialSummaryDto(
            TotalLaborRevenue: productionLaborCost,
            TotalVaultCashIn: vaultCashInflow,
            TotalVaultCashOut: vaultCashOutflow,
            NetVaultCashFlow: vaultCashBalance,
            GoldWeightSold: productionWeightGram,
            GoldWeightBought: scrapAndShowroomWeight,
            RecentVaultTransactions: recentTransactions,
            Weight18K: scrapWeight18k,
            Weight21K: scrapWeight21k,
            Weight22K: scrapWeight22k,
            Weight24K: scrapWeight24k,
            TotalPurchaseCosts: totalPurchases,
            TotalSalesRevenue: totalSales,
            NetProfit: grossProfit,
            TotalManufacturingWaste: manufacturingLoss,
            TotalDeferredDebts: accountsReceivable
        );
    }
}
