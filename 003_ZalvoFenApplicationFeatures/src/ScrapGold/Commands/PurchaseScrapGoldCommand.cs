/*
 * Records an in-store scrap gold purchase from a customer. The validator requires a positive
 * weight, karat and price and a customer name of at most 100 characters. The handler requires the
 * cashier role, refuses when today is closed, and rejects a price per gram above 102% of the
 * market price for the estimated karat. Inside one serializable transaction it adds the scrap
 * record, posts it through the accounting engine, and either restocks a chosen bulk item or adds a
 * scrap vault entry. It then saves and commits and returns the new id, or rolls back on any
 * exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using FluentValidation;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.ScrapGold.Commands;

/// <summary>
/// TargetBulkItemId chooses between restocking that item and adding a scrap vault entry;
/// PiecesCount is read only on the restock path.
/// </summary>
public record PurchaseScrapGoldCommand(
    decimal GrossWeight,
    int EstimatedKarat,
    decimal Purity,
    decimal PurchasePrice,
    string CustomerName,
    Guid? TargetBulkItemId = null,
    int PiecesCount = 1) : IRequest<Guid>;

public class PurchaseScrapGoldCommandValidator : AbstractValidator<PurchaseScrapGoldCommand>
{
    public PurchaseScrapGoldCommandValidator()
    {
        // A positive gross weight also keeps the handler's per-gram division from dividing by
        // zero; Purity and PiecesCount have no rule here.
        RuleFor(x => x.GrossWeight).GreaterThan(0);
        RuleFor(x => x.EstimatedKarat).GreaterThan(0);
        RuleFor(x => x.PurchasePrice).GreaterThan(0);
        RuleFor(x => x.CustomerName).NotEmpty().MaximumLength(100);
    }
}

public class PurchaseScrapGoldHandler : IRequestHandler<PurchaseScrapGoldCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IGoldPriceService _goldPriceService;
    private readonly IAuthorizationService _auth;

    public PurchaseScrapGoldHandler(
        IUnitOfWork unitOfWork,
        IAccountingEngine accountingEngine,
        IGoldPriceService goldPriceService,
        IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _goldPriceService = goldPriceService;
        _auth = auth;
    }

    public async Task<Guid> Handle(PurchaseScrapGoldCommand request, CancellationToken cancellationToken)
    {
        // The role check comes before the closure check and the price lookup.
        _auth.RequireRole(UserRole.Cashier);

        // The closure check runs before the transaction is opened, so a closed day throws with
        // nothing to roll back.
        if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
        }

        // --- بداية درع الحماية من الشراء بسعر أعلى من السوق (Below Market Guard) ---
        var currentMarketPrice = await _goldPriceService.GetCurrentPricePerGramAsync(request.EstimatedKarat);

        // سعر الشراء لكل جرام نقي أو غير نقي بالنسبة لعيار الكسر
        var actualPricePerGram = request.PurchasePrice / request.GrossWeight;
        
        // نسمح بهامش مرونة 2% فوق سعر السوق الحالي
        var maxAllowedPricePerGram = currentMarketPrice * 1.02m;

        // Example: market price 100 gives a ceiling of 102; 510 for 5 g is 102 per gram and
        // passes, while 515 is 103 and throws.
        if (actualPricePerGram > maxAllowedPricePerGram)
        {
            throw new InvalidOperationException($"سعر الشراء ({actualPricePerGram:N2}) يتجاوز الحد الأقصى المسموح به ({maxAllowedPricePerGram:N2}) للسعر الحالي ({currentMarketPrice:N2}).");
        }
        // --- نهاية درع الحماية ---

        // Eager Transaction: Ensure atomicity across ScrapGold and Vault
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        // Everything thrown after the transaction begins, including the missing-item error,
        // reaches the rollback below.
        try
        {
            var scrap = new ScrapGoldTransaction(
                request.GrossWeight,
                request.EstimatedKarat,
                request.Purity,
                request.PurchasePrice,
                request.CustomerName,
                "InStore");

            // The id returned at the end is read only after SaveChangesAsync has run.
            await _unitOfWork.Repository<ScrapGoldTransaction>().AddAsync(scrap);

            // Call Accounting Engine using same context
            await _accountingEngine.RecordScrapPurchaseAsync(scrap, cancellationToken);

            if (request.TargetBulkItemId.HasValue)
            {
                var gold = await _unitOfWork.Repository<GoldItem>()
                    .GetByIdAsync(request.TargetBulkItemId.Value);
                // Throwing here rolls back the scrap record and any accounting entries already
                // posted in this transaction.
                if (gold == null)
                    throw new Exception($"Bulk Item {request.TargetBulkItemId.Value} not found.");

                // The gross weight is passed for both weight arguments and zero for the third;
                // a sold tray is reopened by this restock.
                gold.AddBulkRestock(request.PiecesCount, request.GrossWeight, request.GrossWeight, 0, request.PurchasePrice, reopenIfSold: true);
            }
            else
            {
                // Sync with Scrap Vault — لتغذية صفحة سحب الكسر للمصهر
                var vaultTx = new ScrapVaultTransaction(
                    request.EstimatedKarat,
                    request.Purity,
                    request.GrossWeight,
                    "شراء كسر",
                    request.CustomerName); // CustomerName in PurchaseScrap can be used as Supplier/ReferenceInfo
                // The weight goes either into the bulk item or into the vault, never both.
                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(vaultTx);
            }

            // Save BOTH operations and commit
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // Commit follows the save, so the scrap record, accounting entries and restock or
            // vault entry persist together.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return scrap.Id;
        }
        catch
        {
            // After the rollback, the original exception is rethrown unchanged to the caller.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
