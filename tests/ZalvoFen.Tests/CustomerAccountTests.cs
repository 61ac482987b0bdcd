/*
 * Tests drive the customer ledger end to end through the mediator. Each test opens a fresh shop,
 * adds a customer and produces debt by a credit sale, an opening balance or a charge. It then
 * settles, waives or reverses that debt. Results are read back in three ways: DebtAsync for the
 * balance, StatementAsync for the customer's lines on account 1200, and the invoice itself. Most
 * tests end with AssertJournalBalancesAsync, so every posting must leave the journal balanced as
 * well as the balance right.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Domain.Entities;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class CustomerAccountTests
{
    [Fact]
    public async Task Payment_on_the_ledger_settles_the_debt_and_the_credit_invoice_it_came_from()
    {
        using var app = await OpenShopAsync();
        // Only the ring is needed for the credit sale; the chain from the same helper is
        // discarded.
        var (ring, _) = await RingAndChainAsync(app);
        var customer = await AddCustomerAsync(app, "علي");
        var invoiceId = await app.SendAsync(CreditSale("INV-5001", ring, "علي", 161_250m));
        // The debt is checked before paying, so the zero asserted after the payment can only come
        // from the settlement.
        Assert.Equal(500_000m, await DebtAsync(app, customer));

        // Pays exactly the outstanding IQD debt, 500,000, in dinars, with no dollar or gold part.
        var paid = await app.SendAsync(new SettleCustomerDebtCommand(customer, "IQD", 500_000m, 0m, 1500m, 0m, 21, 0m, "", ""));

        // The handler's message is passed as the assertion text, so a refused settlement shows its
        // reason.
        Assert.True(paid.Success, paid.Message);
        Assert.Equal(0m, await DebtAsync(app, customer));
        // The statement's running balance must agree with DebtAsync and also end at zero.
        Assert.Equal(0m, (await StatementAsync(app, customer)).Last().RunningBalanceIQD);
        var invoice = await app.SendAsync(new GetSaleForEditQuery(invoiceId));
        // Settling on the ledger also applies the payment to the credit invoice that raised the
        // debt, so it is shown as fully paid.
        Assert.Equal(invoice.GrandTotal, invoice.AmountPaid);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Charge_raises_an_opening_debt_and_waiving_the_whole_debt_clears_it()
    {
        using var app = await OpenShopAsync();
        // The opening IQD balance is counted as debt at once: 200,000.
        var customer = await AddCustomerAsync(app, "سارة", openingIqd: 200_000m);
        Assert.Equal(200_000m, await DebtAsync(app, customer));

        var charged = await app.SendAsync(new ProcessCustomerTransactionCommand(customer, "Charge", 50_000m, "", "أجرة تصليح"));
        Assert.True(charged.Success, charged.Message);
        // 200,000 opening plus the 50,000 charge gives 250,000.
        Assert.Equal(250_000m, await DebtAsync(app, customer));
        // The opening balance is a debt, not the customer's credit limit.
        var credit = await app.SendAsync(new GetCustomerCreditInfoQuery(customer));
        Assert.Equal(250_000m, credit.CurrentDebtIQD);
        Assert.False(credit.IsOverAnyLimit);

        // "Waive all" sends a discount of the whole IQD debt the screen shows.
        var waived = await app.SendAsync(new ProcessCustomerTransactionCommand(customer, "Discount", await DebtAsync(app, customer), "WAIVE-1", "سماح كامل الرصيد - سارة"));
        Assert.True(waived.Success, waived.Message);
        Assert.Equal(0m, await DebtAsync(app, customer));
        // One statement line for each of the three movements: opening debt, charge and waiver.
        Assert.Equal(3, (await StatementAsync(app, customer)).Count);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Reversing_one_movement_from_the_statement_restores_the_balance_but_a_sale_entry_is_left_to_the_archive()
    {
        using var app = await OpenShopAsync();
        var (ring, _) = await RingAndChainAsync(app);
        var customer = await AddCustomerAsync(app, "علي");
        await app.SendAsync(CreditSale("INV-6001", ring, "علي", 161_250m));
        await app.SendAsync(new ProcessCustomerTransactionCommand(customer, "Charge", 50_000m, "", "أجرة تصليح"));
        // The 500,000 from the sale plus the 50,000 charge gives 550,000.
        Assert.Equal(550_000m, await DebtAsync(app, customer));

        // This statement is read before any reversal and is reused to find the sale line later.
        var statement = await StatementAsync(app, customer);
        // The manual charge is the only line whose Source is "Customer".
        var charge = statement.Single(l => l.Source == "Customer");
        Assert.True(charge.CanReverse);
        Assert.True(await app.SendAsync(new ReverseJournalEntryCommand(charge.JournalEntryId, "حركة مكررة")));
        Assert.Equal(500_000m, await DebtAsync(app, customer));
        // The reversed movement stays on the statement, flagged IsReversed, and is not removed.
        Assert.True((await StatementAsync(app, customer)).Single(l => l.JournalEntryId == charge.JournalEntryId).IsReversed);

        var sale = statement.Single(l => l.ReferenceNumber == "INV-6001");
        // A sale's entry cannot be reversed from the statement and throws, and the debt stays at
        // 500,000.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new ReverseJournalEntryCommand(sale.JournalEntryId, "خطأ")));
        Assert.Equal(500_000m, await DebtAsync(app, customer));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Ledger_commands_for_a_customer_who_does_not_exist_change_nothing()
    {
        using var app = await OpenShopAsync();
        // A fresh Guid matches no customer.
        var nobody = Guid.NewGuid();

        Assert.False((await app.SendAsync(new SettleCustomerDebtCommand(nobody, "IQD", 10_000m, 0m, 1500m, 0m, 21, 0m, "", ""))).Success);
        Assert.False((await app.SendAsync(new ProcessCustomerTransactionCommand(nobody, "Charge", 10_000m, "", ""))).Success);
        Assert.False(await app.SendAsync(new UpdateCustomerCreditLimitCommand(nobody, 1_000m, 0m, 0m, true, 0m)));
        // The credit query does not throw for an unknown id; it returns an empty CustomerId.
        Assert.Equal(Guid.Empty, (await app.SendAsync(new GetCustomerCreditInfoQuery(nobody))).CustomerId);

        await using var db = app.NewContext();
        // None of the refused commands wrote a journal entry.
        Assert.False(await db.Set<JournalEntry>().AnyAsync());
    }

    /// <summary>The statement the ledger screen loads: account 1200 for one customer, all dates.</summary>
    private static async Task<List<GeneralLedgerLineDto>> StatementAsync(ProgramFixture app, Guid customer) =>
        await app.SendAsync(new GetGeneralLedgerQuery { AccountId = await AccountIdAsync(app, "1200"), EntityId = customer });
}
