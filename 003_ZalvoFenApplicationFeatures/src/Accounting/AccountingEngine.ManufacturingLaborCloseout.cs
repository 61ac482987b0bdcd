using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;
namespace ZalvoFen.Application.Features.Accounting;
public partial class AccountingEngine : IAccountingEngine
{
        /// <summary>
        /// Clears the order's net work-in-progress labour balance against the workshop payable
        /// (2100), linking the payable line to the order's workshop as supplier. Entries are matched
        /// to the order only by ReferenceNumber equal to OrderNumber.
        /// </summary>
        public async Task ProcessManufacturingLaborCloseoutAsync(ManufacturingOrder order, CancellationToken ct)
    {
        var wipAccountId = await GetAccountIdAsync("5500", ct);
        var jeLines = _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking()
            .Where(e => e.ReferenceNumber == order.OrderNumber)
            .SelectMany(e => e.Lines);
            var totalWip = await jeLines
            .Where(l => l.AccountId == wipAccountId)
            .SumAsync(l => l.DebitIQD - l.CreditIQD, ct);
        // A zero net balance posts nothing, so an already cleared order gets no empty entry.
        if (totalWip == 0) return;
        var amount = Math.Abs(totalWip);
        // The sign picks the sides: a debit balance in 5500 is credited off and 2100 debited, and
        // the reverse for a credit balance.
        var isDebit = totalWip > 0;
        var workshopPayableAccountId = await GetAccountIdAsync("2100", ct);
        var je = new JournalEntry(order.OrderNumber, $"تسوية أجور تقديرية لأمر تصنيع {order.OrderNumber}", "Manufacturing");
        je.AddLine(workshopPayableAccountId, isDebit ? amount : 0, isDebit ? 0 : amount, 0, 0, 0, 0, 0, 0, 21, 875, $"تسوية الأجور التقديرية مع الورشة - أمر {order.OrderNumber}", entityId: order.WorkshopId);
        je.AddLine(wipAccountId, isDebit ? 0 : amount, isDebit ? amount : 0, 0, 0, 0, 0, 0, 0, 21, 875, $"إقفال أجور تحت التشغيل - أمر {order.OrderNumber}");
        je.ValidateBalance();
        await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
    }
}
