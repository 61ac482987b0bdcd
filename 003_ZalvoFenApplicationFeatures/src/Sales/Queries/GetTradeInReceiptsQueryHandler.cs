/*
 * Lists trade-in receipts for admins, newest first, optionally limited to a day range, and returns
 * either one page or all rows together with totals. The filtered query is counted first, then
 * loaded with its items and paged. A cashier name is filled in for receipts with no usable
 * creator, and a scrap weight is derived for each receipt. Totals are summed in memory for GetAll,
 * or otherwise computed by separate database sums over the same filtered query.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Sales.Queries;

public class GetTradeInReceiptsQueryHandler : IRequestHandler<GetTradeInReceiptsQuery, PagedTradeInReceiptsResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    public GetTradeInReceiptsQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<PagedTradeInReceiptsResult> Handle(GetTradeInReceiptsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        var query = _unitOfWork.Repository<TradeInReceipt>().Query();

        if (request.FromDate.HasValue)
        {
            // Both bounds work on whole days: from is inclusive at midnight, and to becomes
            // midnight of the next day with a strict less-than, so a ToDate of 15:30 still
            // includes all of that day.
            var from = request.FromDate.Value.Date;
            query = query.Where(x => x.TransactionDate >= from);
        }
        if (request.ToDate.HasValue)
        {
            var to = request.ToDate.Value.Date.AddDays(1);
            query = query.Where(x => x.TransactionDate < to);
        }

        // Counted before Include and paging, so TotalCount reflects every match.
        var totalCount = await query.CountAsync(cancellationToken);

        var sortedQuery = query.Include(x => x.Items).OrderByDescending(x => x.TransactionDate);

        // With Page 3 and PageSize 10, the query skips 20 rows and takes 10.
        var rows = request.GetAll 
            ? await sortedQuery.ToListAsync(cancellationToken)
            : await sortedQuery.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToListAsync(cancellationToken);

        // A blank creator and the fixed Arabic name are both treated as unknown; the user lookup
        // runs only when a loaded row needs it, and it picks an active admin first.
        var missingCreator = rows.Any(r => string.IsNullOrWhiteSpace(r.CreatedBy) || r.CreatedBy == "المدير");
        var fallbackUser = missingCreator
            ? await _unitOfWork
                .Repository<SystemUser>()
                .Query()
                .Where(u => u.IsActive)
                .OrderBy(u => u.Role == UserRole.Admin ? 0 : 1)
                .Select(u => u.Username)
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        // Covers both an empty lookup result and the case where no lookup ran.
        if (string.IsNullOrWhiteSpace(fallbackUser))
        {
            fallbackUser = "admin";
        }

        var resultItems = rows.Select(x =>
        {
            var incomingItems = x.Items.Where(item => item.IsIncoming).ToList();
            decimal? purchasedScrapWeight;
            // Incoming weights of 2.5 and 1.5 give 4.0; any incoming line with a weight of zero or
            // below makes the whole value null.
            if (incomingItems.Count > 0)
            {
                purchasedScrapWeight = incomingItems.All(item => item.Weight > 0m)
                    ? incomingItems.Sum(item => item.Weight)
                    : null;
            }
            else
            {
                // With no incoming lines, a receipt that has items and zero scrap value reports 0,
                // while a receipt with no items, or one with scrap value, reports null.
                purchasedScrapWeight = x.Items.Count > 0 && x.TotalScrapValue == 0m ? 0m : null;
            }

            return new TradeInReceiptDto
            {
                Id = x.Id,
                ReceiptNumber = x.ReceiptNumber,
                TransactionDate = x.TransactionDate,
                CustomerName = x.CustomerName,
                CashierName = !string.IsNullOrWhiteSpace(x.CreatedBy) && x.CreatedBy != "المدير"
                    ? x.CreatedBy
                    : fallbackUser,
                TotalPurchaseValue = x.TotalPurchaseValue,
                TotalScrapValue = x.TotalScrapValue,
                PurchasedScrapWeight = purchasedScrapWeight,
                NetSettlement = x.NetSettlement,
                AmountPaid = x.AmountPaid,
                PaymentMethod = x.PaymentMethod
            };
        }).ToList();

        decimal totalScrapWeight = 0;
        decimal totalScrapValue = 0;
        decimal totalAmountPaid = 0;

        if (request.GetAll)
        {
            // Null weights count as zero in these in-memory totals.
            totalScrapWeight = resultItems.Sum(x => x.PurchasedScrapWeight ?? 0m);
            totalScrapValue = resultItems.Sum(x => x.TotalScrapValue);
            totalAmountPaid = resultItems.Sum(x => x.AmountPaid);
        }
        else
        {
            // The nullable casts make a sum over no rows come back as null, which becomes 0 here;
            // these sums run on the filtered query, so paging does not affect them.
            totalScrapValue = await query.SumAsync(x => (decimal?)x.TotalScrapValue, cancellationToken) ?? 0;
            totalAmountPaid = await query.SumAsync(x => (decimal?)x.AmountPaid, cancellationToken) ?? 0;
            totalScrapWeight = await query.SelectMany(x => x.Items)
                .Where(i => i.IsIncoming && i.Weight > 0m)
                .SumAsync(i => (decimal?)i.Weight, cancellationToken) ?? 0;
        }

        return new PagedTradeInReceiptsResult
        {
            Items = resultItems,
            TotalCount = totalCount,
            TotalScrapWeight = totalScrapWeight,
            TotalScrapValue = totalScrapValue,
            TotalAmountPaid = totalAmountPaid
        };
    }
}
