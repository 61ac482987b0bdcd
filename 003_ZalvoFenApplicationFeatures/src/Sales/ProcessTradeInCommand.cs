/*
 * Defines the data for a trade-in sale: scrap items the customer hands in, new items going out,
 * and one command bundling both lists with settlement, payment and customer details for dispatch
 * through MediatR.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>الصنف الداخل من العميل (مبسترة/كسر للصهر)</summary>
public record IncomingScrapItem(
    int Karat,
    decimal Purity,
    decimal Weight,
    decimal ScrapPrice,
    Guid? TargetBulkItemId = null,
    int PiecesCount = 1
);

/// <summary>الصنف الخارج للعميل (قطعة جديدة أو سبيكة)</summary>
public record OutgoingNewItem(
    Guid ItemId,
    decimal RetailPrice,
    bool IsBulkItem = false,
    int PiecesSold = 1,
    decimal WeightSold = 0,
    decimal LaborCost = 0
);

/// <summary>
/// Implementing IRequest&lt;string&gt; means a MediatR send of this command yields a string.
/// Omitted arguments fall back to zero amounts, null customer id and cashier, and fixed
/// payment-method and currency strings.
/// </summary>
public record ProcessTradeInCommand(
    List<IncomingScrapItem> ScrapItems,
    List<OutgoingNewItem> NewItems,
    decimal NetSettlementAmount,
    string CustomerName,
    string CustomerPhone,
    string PaymentMethod = "نقدي",
    decimal AmountPaid = 0,
    string CurrencySymbol = "د.ع",
    decimal DisplayNetBalance = 0,
    Guid? CustomerId = null,
    string? CashierUsername = null
) : IRequest<string>;
