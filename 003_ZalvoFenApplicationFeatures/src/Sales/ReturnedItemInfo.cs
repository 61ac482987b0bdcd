/*
 * Holds one returned item's id, scrap flag, refund amount, and optional bulk target, pieces and
 * weight.
 */
namespace ZalvoFen.Application.Features.Sales;

public record ReturnedItemInfo(
    Guid ItemId, 
    bool IsScrap, 
    decimal RefundAmount,
    Guid? TargetBulkItemId = null,
    int PiecesCount = 1,
    decimal Weight = 0
);
