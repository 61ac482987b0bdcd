/*
 * Defines a MediatR request for a financial summary over a date range, and the records its handler
 * returns.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Carries period totals, gold weights split by karat, and a list of vault transactions.
/// </summary>
public record FinancialSummaryDto(
    decimal TotalLaborRevenue, 
    decimal TotalVaultCashIn, 
    decimal TotalVaultCashOut, 
    decimal NetVaultCashFlow, 
    decimal GoldWeightSold, 
    decimal GoldWeightBought, 
    List<VaultTransactionDto> RecentVaultTransactions,
    decimal Weight18K,
    decimal Weight21K,
    decimal Weight22K,
    decimal Weight24K,
    decimal TotalPurchaseCosts,
    decimal TotalSalesRevenue,
    decimal NetProfit,
    decimal TotalManufacturingWaste,
    decimal TotalDeferredDebts
);
/// <summary>
/// One entry in RecentVaultTransactions.
/// </summary>
public record VaultTransactionDto(DateTime Date, string TransactionType, decimal Amount, string Description);

/// <summary>
/// Sending this through MediatR yields a FinancialSummaryDto for the period from StartDate to
/// EndDate.
/// </summary>
public record GetFinancialSummaryReportQuery(DateTime StartDate, DateTime EndDate) : IRequest<FinancialSummaryDto>;
