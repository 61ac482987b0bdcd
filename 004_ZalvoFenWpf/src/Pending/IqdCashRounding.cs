// PENDING (issue 7): placeholder until the real implementation lands.
// The returns screen rounds a refund to an IQD cash amount with a helper the domain does not have yet.
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Wpf.ViewModels;

public static class IqdCashRounding
{
    extension(GoldHelper)
    {
        public static decimal RoundToIqdCash(decimal amount) => throw new NotImplementedException("issue 7");
    }
}
