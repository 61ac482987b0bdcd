/*
 * Checks the gold arithmetic directly, without a database: karat purity, 24K equivalents, and
 * closing a gold entry that is off by a rounding amount.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using Xunit;

namespace ZalvoFen.Tests;

public class GoldRulesTests
{
    [Fact]
    public void Karat_purity_gives_the_24k_equivalent_and_unknown_karats_are_refused()
    {
        // 10 g of 21K gives 8.75 g of pure gold.
        Assert.Equal(8.75m, GoldHelper.To24kEquivalent(10m, GoldHelper.GetPurity(21)));
        Assert.Equal(900m, GoldHelper.ResolvePurity(21, 900m));
        // ResolvePurity returns the purity it was given, even for karat 13, which GetPurity
        // refuses.
        Assert.Equal(0m, GoldHelper.ResolvePurity(13, 0m));
        Assert.Throws<InvalidOperationException>(() => GoldHelper.GetPurity(13));
    }

    [Fact]
    public void An_entry_a_thousandth_of_a_gram_of_pure_gold_out_is_closed_on_the_rounding_account()
    {
        // 1 g of 21K is 0.875 g pure against 0.876 g of 24K: the rounding account takes the 0.001 g.
        var entry = new JournalEntry("R-1", "تسوية", "Test");
        entry.AddLine(Guid.NewGuid(), 0m, 0m, 0m, 0m, 0m, 0m, 1m, 0m, 21, 875m);
        entry.AddLine(Guid.NewGuid(), 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0.876m, 24, 1000m);
        entry.AutoBalanceWithRoundingAccount(Guid.NewGuid());
        Assert.True(entry.IsBalanced());
        // The added rounding line is last and debits the 0.001 g gap.
        Assert.Equal(0.001m, entry.Lines.Last().DebitGold);
    }
}
