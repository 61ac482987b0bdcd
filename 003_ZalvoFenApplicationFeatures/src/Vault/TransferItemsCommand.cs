/*
 * Moves a batch of gold items, by barcode, to the showroom or the vault, for accountants. The
 * request is validated first: it must hold at least one barcode, today must not be closed, and the
 * target must be exactly "Showroom" or "Vault". Then a serializable transaction loads every
 * matching item that is currently in one of those two places. It updates all of them, or changes
 * none and reports the barcodes it could not use.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Vault;

// أمر النقل يقبل قائمة من الباركودات
public record TransferItemsCommand(List<string> Barcodes, string TargetLocation, string Notes) : IRequest<bool>;

public class TransferItemsCommandHandler : IRequestHandler<TransferItemsCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public TransferItemsCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(TransferItemsCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);

        // The checks up to the switch run before any transaction is opened, so a rejected request
        // leaves nothing to roll back.
        if (request.Barcodes == null || request.Barcodes.Count == 0)
        {
            throw new ArgumentException("يجب تحديد عنصر واحد على الأقل للنقل.");
        }

        // منع التعديل إذا كان الصندوق مغلقاً لهذا اليوم
        if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن نقل الذهب لأن الصندوق مغلق لهذا اليوم.");
        }

        // The match is exact and case-sensitive: "vault" or "Showroom " falls to the default arm
        // and throws.
        LocationStatus newStatus = request.TargetLocation switch
        {
            "Showroom" => LocationStatus.InShowroom,
            "Vault" => LocationStatus.InVault,
            _ => throw new ArgumentException($"موقع غير معروف: {request.TargetLocation}. القيم المسموحة: Showroom, Vault.")
        };

        await _unitOfWork.BeginTransactionAsync(global::System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // 1. جلب كل الأصناف المطلوبة دفعة واحدة
            var itemsRepo = _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>();
            // Items in any status other than vault or showroom are left out here, so they are
            // counted as missing below. An item already at the target still matches and is simply
            // set to the same status again.
            var goldItems = await itemsRepo.Query()
                .Where(x => request.Barcodes.Contains(x.Barcode) &&
                            (x.LocationStatus == LocationStatus.InVault ||
                             x.LocationStatus == LocationStatus.InShowroom))
                .ToListAsync(cancellationToken);

            // 2. التحقق من أن جميع الباركودات موجودة
            if (goldItems.Count != request.Barcodes.Count)
            {
                // Duplicate barcodes in the request also make the counts differ: ["A","A"] with A
                // in the vault finds one item against two barcodes and throws, with an empty
                // missing list.
                var foundBarcodes = goldItems.Select(x => x.Barcode).ToHashSet();
                var missingBarcodes = request.Barcodes.Where(b => !foundBarcodes.Contains(b)).ToList();
                throw new InvalidOperationException($"الأصناف التالية غير موجودة أو مباعة/مكسرة ولا يمكن نقلها: {string.Join("، ", missingBarcodes)}");
            }

            // 3. تحديث جميع الأصناف
            foreach (var goldItem in goldItems)
            {
                // The status is changed on each tracked entity in memory; nothing reaches the
                // database until the save below.
                goldItem.UpdateStatus(newStatus);
            }

            // Saving before committing keeps the status changes inside the serializable
            // transaction.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            // Both the missing-barcode exception and any save failure end here, so no item is
            // moved unless all of them are.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
