using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// Settles a customer's outstanding debt with multi-currency cash and/or scrap gold.
/// </summary>
/// <param name="DebtCurrency">Currency of the customer's debt being settled.</param>
/// <param name="CashIQD">IQD tendered.</param>
/// <param name="CashUSD">USD tendered.</param>
/// <param name="ExchangeRate">IQD per 1 USD for the cash tendered.</param>
/// <param name="ScrapWeight">Weight in gram of scrap gold received in payment.</param>
/// <param name="ScrapKarat">Karat of the scrap.</param>
/// <param name="ScrapPricePerGram">Gold price per gram for the scrap.</param>
/// <param name="Reference">Optional explicit reference for this settlement.</param>
/// <param name="Notes">Optional notes.</param>
public record SettleCustomerDebtCommand(
    Guid CustomerId,
    string DebtCurrency,
    decimal CashIQD,
    decimal CashUSD,
    decimal ExchangeRate,
    decimal ScrapWeight,
    int ScrapKarat,
    decimal ScrapPricePerGram,
    string? Reference,
    string? Notes
) : IRequest<CustomerLedgerCommandResult>;
