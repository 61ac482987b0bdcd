using ZalvoFen.Domain.Common;
using Xunit;

namespace ZalvoFen.Tests;

public class GoldRulesTests
{
    [Fact]
    public void Karat_purity_gives_the_24k_equivalent_and_unknown_karats_are_refused()
    {
        Assert.Equal(8.75m, GoldHelper.To24kEquivalent(10m, GoldHelper.GetPurity(21)));
        Assert.Equal(900m, GoldHelper.ResolvePurity(21, 900m));
        Assert.Equal(0m, GoldHelper.ResolvePurity(13, 0m));
        Assert.Throws<InvalidOperationException>(() => GoldHelper.GetPurity(13));
    }
}
