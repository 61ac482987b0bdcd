/*
 * Checks that the seeded chart of accounts accepts a balanced manual journal entry, refuses an
 * unbalanced one, and that the general ledger runs euro balances across a period start. The first
 * test posts a cash-against-capital entry in dinars and reads its lines back; it then reuses the
 * same command with one line changed. The second test posts euro entries on two dates and asks for
 * the ledger from today only.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Domain.Entities;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class ManualJournalEntryTests
{
    [Fact]
    public async Task Seeded_chart_takes_a_balanced_manual_entry_and_refuses_an_unbalanced_one()
    {
        using var app = await OpenShopAsync();

        Guid cash, capital;
        await using (var db = app.NewContext())
        {
            // More than ten accounts show the seeded chart is present before any entry is posted.
            Assert.True(await db.ChartOfAccounts.CountAsync() > 10);
            cash = (await db.ChartOfAccounts.SingleAsync(a => a.AccountCode == "1100")).Id;
            capital = (await db.ChartOfAccounts.SingleAsync(a => a.AccountCode == "3100")).Id;
        }

        var entry = new RecordManualJournalEntryCommand
        {
            EntryDate = DateTime.Now,
            ReferenceNumber = "MJ-1",
            Description = "إيداع رأس مال",
            Lines =
            {
                new ManualJournalEntryLine { AccountId = cash, DebitIQD = 1_000_000m },
                new ManualJournalEntryLine { AccountId = capital, CreditIQD = 1_000_000m },
            }
        };
        // The entry balances: 1,000,000 debit on account 1100 against 1,000,000 credit on 3100.
        Assert.True(await app.SendAsync(entry));

        await using (var db = app.NewContext())
        {
            var lines = await db.Set<JournalEntryLine>().Where(l => l.JournalEntry.ReferenceNumber == "MJ-1").ToListAsync();
            Assert.Equal(2, lines.Count);
            Assert.Equal(lines.Sum(l => l.DebitIQD), lines.Sum(l => l.CreditIQD));
            Assert.Equal(1_000_000m, lines.Single(l => l.AccountId == cash).DebitIQD);
        }

        // A new reference means the refusal below can only come from the imbalance, not from a
        // repeated reference.
        entry.ReferenceNumber = "MJ-2";
        entry.Lines[1].CreditIQD = 900_000m;
        // Debits of 1,000,000 against credits of 900,000 no longer balance, so the command throws
        // instead of answering false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(entry));
    }

    [Fact]
    public async Task The_ledger_opens_a_period_on_the_earlier_euros_and_runs_the_euro_balance()
    {
        using var app = await OpenShopAsync();
        var cash = await AccountIdAsync(app, "1100");
        var capital = await AccountIdAsync(app, "3100");
        // Posts a balanced euro entry debiting account 1100 and crediting 3100 on the given date.
        Task<bool> EurosInAsync(string reference, DateTime date, decimal euros) => app.SendAsync(new RecordManualJournalEntryCommand
        {
            EntryDate = date, ReferenceNumber = reference, Description = "إيداع يورو",
            Lines =
            {
                new ManualJournalEntryLine { AccountId = cash, DebitEUR = euros },
                new ManualJournalEntryLine { AccountId = capital, CreditEUR = euros },
            }
        });
        Assert.True(await EurosInAsync("EUR-1", DateTime.Now.AddDays(-2), 500m));
        Assert.True(await EurosInAsync("EUR-2", DateTime.Now, 200m));

        var ledger = await app.SendAsync(new GetGeneralLedgerQuery { AccountId = cash, FromDate = DateTime.Now.Date });
        // The 500 euros posted two days ago fall before FromDate, so the ledger opens with an OB
        // row carrying them as the starting balance.
        Assert.Equal(("OB", 500m), (ledger[0].EntryNumber, ledger[0].RunningBalanceEUR));
        // Today's 200 euros bring the running balance to 500 + 200 = 700.
        Assert.Equal(700m, ledger[^1].RunningBalanceEUR);
    }
}
