/*
 * Holds one day's sales totals and breakdown, plus 21k and 24k prices and profit grams.
 */
namespace ZalvoFen.Application.Features.Reports;

public record TodaySalesBreakdownDto(
    int InvoiceCount, 
    decimal Total, 
    decimal GoldValue, 
    decimal Labor, 
    decimal Discount, 
    decimal Rounding, 
    decimal Profit, 
    decimal Other,
    decimal Price21,
    decimal Price24,
    decimal ProfitGrams21,
    decimal ProfitGrams24
);
