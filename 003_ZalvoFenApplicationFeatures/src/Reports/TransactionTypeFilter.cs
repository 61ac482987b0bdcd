/*
 * Defines a report filter with three choices: All, CashIn and CashOut.
 */
namespace ZalvoFen.Application.Features.Reports;

public enum TransactionTypeFilter
{
    All,
    CashIn,
    CashOut
}
