// PENDING (issue 9): placeholder until the real implementation lands.
// The purchase screen and its printout read a gold offset (pure gold set off against the
// supplier's balance) that the purchase invoice and its commands do not carry yet.
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Wpf.Services;

public static class PurchaseGoldOffset
{
    extension(PurchaseInvoiceDto invoice)
    {
        public decimal? GoldOffsetPure => throw new NotImplementedException("issue 9");
        public bool IsAmountSettled => throw new NotImplementedException("issue 9");
        public decimal GoldValueDue => throw new NotImplementedException("issue 9");
    }

    extension(GoldHelper)
    {
        public static decimal IqdCashGoldDue(decimal goldValue, decimal laborIQD) => throw new NotImplementedException("issue 9");
    }
}
