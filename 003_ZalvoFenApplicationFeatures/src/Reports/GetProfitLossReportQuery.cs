/*
 * Defines the profit-and-loss report contract: a MediatR query carrying a start and end date, the
 * result record it returns, and a partial handler class. The handler receives a unit of work, a
 * gold price service and an authorization service through its primary constructor and keeps them
 * in fields.
 */
using MediatR;
using System;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Reports;

public record ProfitLossDto(
    decimal TotalSalesRevenue, 
    decimal TotalPurchaseCosts,
    decimal TotalExpenses,
    decimal GrossProfit,
    decimal NetProfit,
    decimal TotalLaborRevenue,
    decimal TotalVATCollected,
    int InvoiceCount,
    int PurchaseCount,
    int ExpenseCount)
{
    /// <summary>
    /// These properties sit outside the positional parameters, so they are set after construction,
    /// for example in an object initializer, and stay zero until assigned.
    /// </summary>
    public decimal OtherRevenue { get; set; }
    public decimal RepairRevenue { get; set; }
    public decimal ProfitMarginRevenue { get; set; }
    public decimal InventoryGain { get; set; }
    public decimal CashSurplus { get; set; }
    public decimal SalesDiscounts { get; set; }
    public decimal InventoryLoss { get; set; }
    public decimal CashShortage { get; set; }
}

public record GetProfitLossReportQuery(DateTime StartDate, DateTime EndDate) : IRequest<ProfitLossDto>;

public partial class ProfitLossReportHandler(ZalvoFen.Domain.Repositories.IUnitOfWork unitOfWork, ZalvoFen.Application.Common.Interfaces.IGoldPriceService goldPriceService, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth) : IRequestHandler<GetProfitLossReportQuery, ProfitLossDto>
{
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.IGoldPriceService _goldPriceService = goldPriceService;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth = auth;
}
