using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

/// <summary>
/// Barcodes that match no item, or match an item neither in stock nor on display, are dropped
/// silently. The result is false only when nothing is left to dismantle.
/// </summary>
public record ProcessDismantlingCommand(List<string> Barcodes, string Notes) : IRequest<bool>;

public class ProcessDismantlingCommandHandler : IRequestHandler<ProcessDismantlingCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public ProcessDismantlingCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(ProcessDismantlingCommand request, CancellationToken cancellationToken)
    {
        _auth.RequirePermission(AppPermissions.InventoryProcess);

        var validStatuses = new[] { 
            ZalvoFen.Domain.Enums.LocationStatus.InStock, 
            ZalvoFen.Domain.Enums.LocationStatus.Displayed 
        };

        var validItems = (await _unitOfWork.GoldItems.GetByBarcodesAsync(request.Barcodes, cancellationToken))
            .Where(i => validStatuses.Contains(i.LocationStatus)).ToList();
        // Returning here means nothing is written to the ledger and no save happens.
        if (validItems.Count == 0) return false;

        foreach (var item in validItems)
        {
            // Dismantled pieces are marked sold, so a repeat request with the same barcodes finds
            // nothing valid.
            item.LocationStatus = ZalvoFen.Domain.Enums.LocationStatus.Sold;
            item.IsSold = true;
            item.SoldAt = DateTime.UtcNow;
        }

        // Only 18 and 24 karat weights are booked. Weight of any other karat stays out of both
        // gold totals, but its cost is still part of the value.
        decimal totalGold18k = validItems.Where(g => g.Karat == 18).Sum(g => g.NetWeight);
        decimal totalGoldGram = validItems.Where(g => g.Karat == 24).Sum(g => g.NetWeight);
        decimal totalValueIQD = validItems.Sum(g => g.TotalCost);

        // This is logged before the save, so a failing save can leave a ledger entry without the
        // matching item changes.
        await _accountingEngine.LogTransactionAsync(
            "DISMANTLE", totalValueIQD, 0, totalGold18k, totalGoldGram, totalValueIQD, 0,
            $"Gold Dismantling: {request.Notes}");

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return true;
    }
}
