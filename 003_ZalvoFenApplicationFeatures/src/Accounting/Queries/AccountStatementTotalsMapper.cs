/*
 * Builds an AccountStatementTotalsDto from ten totals the caller has already computed, copying
 * each argument into the property of the same name without rounding or checks. Every argument is a
 * decimal, so a swapped pair still compiles; pass them in the declared order. The DTO's
 * IsMixedWeightAndUsd reads the entered-gold and USD values set here.
 */
namespace ZalvoFen.Application.Features.Accounting.Queries;

public static class AccountStatementTotalsMapper
{
    public static AccountStatementTotalsDto Map(
        decimal debitIqd,
        decimal creditIqd,
        decimal debitUsd,
        decimal creditUsd,
        decimal debitEur,
        decimal creditEur,
        decimal debitGold,
        decimal creditGold,
        decimal enteredDebitGold,
        decimal enteredCreditGold) =>
        new()
        {
            DebitIQD = debitIqd,
            CreditIQD = creditIqd,
            DebitUSD = debitUsd,
            CreditUSD = creditUsd,
            DebitEUR = debitEur,
            CreditEUR = creditEur,
            DebitGold = debitGold,
            CreditGold = creditGold,
            EnteredDebitGold = enteredDebitGold,
            EnteredCreditGold = enteredCreditGold
        };
}
