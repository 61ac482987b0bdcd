/*
 * Closes a fiscal year by building one journal entry that zeroes each non-zero revenue and expense
 * balance, grouped by account, karat and purity. CloseFiscalYearAsync sums journal lines dated
 * before the following year and posts an offsetting line for each such group. Along the way it
 * accumulates net income per currency and a purity-weighted gold total, which go to the account
 * with code 3200. The entry is then balanced against account 5900, validated and added to the
 * repository, with no save call in this method.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task CloseFiscalYearAsync(string fiscalYearId, CancellationToken ct = default)
    {
        // The entry number takes the first four hex characters of a dashless GUID, so two closes
        // of the same year get different numbers.
        var closingEntry = new JournalEntry(
            $"FY-{fiscalYearId}-{Guid.NewGuid().ToString("N")[..4]}",
            $"إغلاق السنة المالية {fiscalYearId} وتصفير حسابات الأرباح والخسائر",
            "FiscalYearClosing");

        // Balances are debit minus credit for each account, karat and purity, so a negative value
        // is a credit balance and a positive one a debit balance. Only entries dated before the
        // next year begins count, so a later year's lines wait for that year's close.
        var nextYearStart = int.TryParse(fiscalYearId, out var year) ? new DateTime(year + 1, 1, 1) : DateTime.MaxValue;
        // Because Karat and Purity are in the group key, one account with several purities yields
        // several closing lines.
        var accountBalances = await _unitOfWork
            .Repository<JournalEntryLine>()
            .Query()
            .Where(x => x.JournalEntry.EntryDate < nextYearStart)
            .Include(x => x.Account)
            .GroupBy(x => new { x.AccountId, x.Account.AccountCode, x.Account.AccountType, x.Karat, x.Purity })
            .Select(g => new
            {
                g.Key.AccountId,
                g.Key.AccountCode,
                g.Key.AccountType,
                g.Key.Karat,
                g.Key.Purity,
                BalanceIQD = g.Sum(x => x.DebitIQD) - g.Sum(x => x.CreditIQD),
                BalanceUSD = g.Sum(x => x.DebitUSD) - g.Sum(x => x.CreditUSD),
                BalanceGold = g.Sum(x => x.DebitGold) - g.Sum(x => x.CreditGold)
            })
            .ToListAsync(ct);

        var revenues = accountBalances.Where(b => b.AccountType == AccountType.Revenue).ToList();
        var expenses = accountBalances.Where(b => b.AccountType == AccountType.Expense).ToList();

        // The account with code 3200 receives the net income in both currencies and in gold.
        var retainedEarningsId = await GetAccountIdAsync("3200", ct);

        decimal totalRevenueIQD = 0;
        decimal totalRevenueUSD = 0;
        decimal totalNetGoldIn24K = 0;

        foreach (var acc in revenues)
        {
            // All-zero groups are skipped so the entry carries no empty lines.
            if (acc.BalanceIQD == 0 && acc.BalanceUSD == 0 && acc.BalanceGold == 0) continue;

            // The credit side of each balance goes in the first slot of each amount pair and the
            // debit side in the second, so every balance is brought back to zero.
            var normalIQD = acc.BalanceIQD < 0 ? decimal.Abs(acc.BalanceIQD) : 0;
            var reverseIQD = acc.BalanceIQD > 0 ? acc.BalanceIQD : 0;
            var normalUSD = acc.BalanceUSD < 0 ? decimal.Abs(acc.BalanceUSD) : 0;
            var reverseUSD = acc.BalanceUSD > 0 ? acc.BalanceUSD : 0;
            var normalGold = acc.BalanceGold < 0 ? decimal.Abs(acc.BalanceGold) : 0;
            var reverseGold = acc.BalanceGold > 0 ? acc.BalanceGold : 0;

            // This adds the negated balance. A credit of 500 adds 500, and a debit of 200
            // subtracts 200.
            totalRevenueIQD += reverseIQD > 0 ? -reverseIQD : normalIQD;
            totalRevenueUSD += reverseUSD > 0 ? -reverseUSD : normalUSD;
            // Gold is turned into 24K weight by purity/1000. For example, a 10 g credit at purity
            // 875 adds 8.75.
            totalNetGoldIn24K += (reverseGold > 0 ? -reverseGold : normalGold) * (acc.Purity / 1000m);

            closingEntry.AddLine(
                acc.AccountId,
                normalIQD, reverseIQD,
                normalUSD, reverseUSD,
                0, 0,
                normalGold, reverseGold,
                acc.Karat, acc.Purity,
                "إقفال إيرادات نهاية العام");
        }

        decimal totalExpIQD = 0;
        decimal totalExpUSD = 0;

        foreach (var acc in expenses)
        {
            if (acc.BalanceIQD == 0 && acc.BalanceUSD == 0 && acc.BalanceGold == 0) continue;

            var normalIQD = acc.BalanceIQD < 0 ? decimal.Abs(acc.BalanceIQD) : 0;
            var reverseIQD = acc.BalanceIQD > 0 ? acc.BalanceIQD : 0;
            var normalUSD = acc.BalanceUSD < 0 ? decimal.Abs(acc.BalanceUSD) : 0;
            var reverseUSD = acc.BalanceUSD > 0 ? acc.BalanceUSD : 0;
            var normalGold = acc.BalanceGold < 0 ? decimal.Abs(acc.BalanceGold) : 0;
            var reverseGold = acc.BalanceGold > 0 ? acc.BalanceGold : 0;

            // Here the expense total grows by the balance itself. A debit of 300 adds 300, and a
            // credit of 300 subtracts 300.
            totalExpIQD += normalIQD > 0 ? -normalIQD : reverseIQD;
            totalExpUSD += normalUSD > 0 ? -normalUSD : reverseUSD;
            // The expense's purity-weighted balance is subtracted. A 2 g debit at purity 750 takes
            // off 1.5, so with the 8.75 above the net gold is 7.25.
            totalNetGoldIn24K -= (normalGold > 0 ? -normalGold : reverseGold) * (acc.Purity / 1000m);

            closingEntry.AddLine(
                acc.AccountId,
                normalIQD, reverseIQD,
                normalUSD, reverseUSD,
                0, 0,
                normalGold, reverseGold,
                acc.Karat, acc.Purity,
                "إقفال مصروفات نهاية العام");
        }

        var netIncomeIQD = totalRevenueIQD - totalExpIQD;
        var netIncomeUSD = totalRevenueUSD - totalExpUSD;

        // A loss goes in the first slot of each pair and a profit in the second, the same order as
        // the offsetting lines above.
        var netAbsIQD = netIncomeIQD < 0 ? decimal.Abs(netIncomeIQD) : 0;
        var netPosIQD = netIncomeIQD > 0 ? netIncomeIQD : 0;
        var netAbsUSD = netIncomeUSD < 0 ? decimal.Abs(netIncomeUSD) : 0;
        var netPosUSD = netIncomeUSD > 0 ? netIncomeUSD : 0;

        if (netAbsIQD > 0 || netPosIQD > 0 || netAbsUSD > 0 || netPosUSD > 0)
        {
            // Karat 21 and purity 875 are passed although both gold amounts are zero.
            closingEntry.AddLine(
                retainedEarningsId,
                netAbsIQD, netPosIQD,
                netAbsUSD, netPosUSD,
                0, 0,
                0, 0,
                21, 875,
                "ترحيل صافي الدخل السنوي للعملات");
        }

        // Net gold is posted as 24K at purity 1000 because the total is already in 24K terms.
        if (totalNetGoldIn24K != 0)
        {
            var goldAbs = totalNetGoldIn24K < 0 ? decimal.Abs(totalNetGoldIn24K) : 0;
            var goldPos = totalNetGoldIn24K > 0 ? totalNetGoldIn24K : 0;
            
            closingEntry.AddLine(
                retainedEarningsId,
                0, 0, 0, 0,
                0, 0,
                goldAbs, goldPos,
                24, 1000,
                "ترحيل صافي الدخل السنوي للذهب");
        }

        // When no group had a balance, nothing is added.
        if (closingEntry.Lines.Any())
        {
            var roundoffId = await GetAccountIdAsync("5900", ct);

            // Whatever imbalance remains is pushed to the account with code 5900 before the
            // balance check.
            closingEntry.AutoBalanceWithRoundingAccount(roundoffId);
            closingEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(closingEntry);
        }
    }
}
