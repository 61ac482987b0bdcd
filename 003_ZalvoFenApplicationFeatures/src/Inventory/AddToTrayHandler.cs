/*
 * Adds pieces and weight to an existing bulk tray, then draws the net weight's pure-gold
 * equivalent from unconverted supplier purchase lines or from the scrap vault, depending on
 * GoldSource. Every step from loading the tray to saving runs in one serializable transaction, so
 * any exception rolls back the tray update and all partial deductions before it is rethrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Inventory;

public class AddToTrayHandler : IRequestHandler<AddToTrayCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public AddToTrayHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(AddToTrayCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        // Validation runs before the transaction opens, so rejected input has nothing to roll
        // back; zero weights pass, and so do equal gross and net weights.
        if (request.GrossWeight < 0 || request.NetWeight < 0) throw new ArgumentException("الوزن لا يمكن أن يكون سالباً.");
        if (request.NetWeight > request.GrossWeight) throw new ArgumentException("الوزن الصافي أكبر من الإجمالي.");

        // Serializable isolation covers the pool reads and the deductions computed from them. The
        // try/catch makes sure every path either commits or rolls back.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        
        try
        {
            var tray = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(request.TrayId);
            // A missing tray and a non-bulk item both throw inside the try, so the rollback in the
            // catch still runs.
            if (tray == null || !tray.IsBulkItem) throw new ArgumentException("الصينية غير صالحة.");
            // أضف القطع إلى الصينية — مسار مركزي يضبط الوزن/الحالة/التتبع.
            tray.AddBulkRestock(request.AddedPieces, request.GrossWeight, request.NetWeight, request.AddedLaborCost, 0m);
            _unitOfWork.Repository<GoldItem>().Update(tray);

            // With a net weight of zero, no gold is drawn and only the restock is saved. A
            // GoldSource that matches neither literal also skips every deduction.
            if (request.NetWeight > 0)
            {
                if (request.GoldSource == "مشتريات من مورد (جديد)")
                {
                    var pool = await _unitOfWork.Repository<PurchaseInvoiceItem>().Query()
                        .Where(i => !i.IsConverted).ToListAsync(cancellationToken);
                    if (!pool.Any()) 
                        throw new InvalidOperationException("لا يوجد ذهب مشتريات متاح في المخزن. يرجى شراء ذهب خام أولاً من شاشة 'فاتورة شراء مشغولات' أو اختيار مصدر الكسر.");

                    // استخدام "الكافي فقط" بدلاً من طرح جميع أنواع الذهب دفعة واحدة
                    decimal availablePureGold = pool.Sum(x => GoldHelper.To24kEquivalent(x.RemainingWeight, x.Purity));
                    decimal remainingPureGoldToDeduct = GoldHelper.To24kEquivalent(request.NetWeight, tray.Purity);

                    // A shortfall of up to 0.01 pure grams is tolerated: required 10.005 against
                    // available 9.996 passes, since 9.996 is not below 9.995.
                    if (availablePureGold < remainingPureGoldToDeduct - 0.01m)
                    {
                        // بناء رسائل خطأ صريحة — لا "أرقاماً صامتة"
                        decimal availableRaw = availablePureGold * 1000m / (tray.Purity > 0 ? tray.Purity : 1000m);
                        throw new InvalidOperationException(
                            $"رصيد الذهب غير كافِ.\n" +
                            $"المطلوب: {request.NetWeight:N3} غر نقاء {tray.Purity} (= {remainingPureGoldToDeduct:N3} غر نقي الذهب الخالص 24).\n" +
                            $"المتاح: {availablePureGold:N3} غر نقي 24ك (= {availableRaw:N3} غر نقاء {tray.Purity}).\n" +
                            $"تأكد: النقاء للعيار 21 = 875، 24 = 1000، 18 = 750.");
                    }

                    // Lines are drained greedily: each gives up the smaller of its own pure weight
                    // and what is still owed, until nothing remains.
                    foreach (var invItem in pool)
                    {
                        if (remainingPureGoldToDeduct <= 0) break;
                        
                        decimal itemPureWeight = GoldHelper.To24kEquivalent(invItem.RemainingWeight, invItem.Purity);
                        if (itemPureWeight <= 0) continue;

                        decimal pureGoldToDeduct = Math.Min(itemPureWeight, remainingPureGoldToDeduct);
                        // Converts pure grams back to the line's own weight: 8.75 pure grams from
                        // a line of purity 875 gives 8.75 × 1000 / 875 = 10.000 grams.
                        decimal rawWeightToDeduct = (pureGoldToDeduct * 1000m) / invItem.Purity;
                        // تدوير قصري صارم — عادل لكلا الطرفين
                        rawWeightToDeduct = GoldHelper.RoundGoldValue(rawWeightToDeduct, 3);

                        // حماية إضافية: لا نتجاوز الرصيد المتبقي في أي بند داخلي
                        rawWeightToDeduct = Math.Min(rawWeightToDeduct, invItem.RemainingWeight);

                        if (rawWeightToDeduct <= 0) continue;

                        invItem.ConsumeWeight(rawWeightToDeduct);
                        remainingPureGoldToDeduct -= pureGoldToDeduct;
                    }
                }
                else if (request.GoldSource == "مشتريات من زبون (كسر)")
                {
                    var vaultTxsRaw = await _unitOfWork.Repository<ScrapVaultTransaction>().Query().ToListAsync(cancellationToken);
                    // Vault transactions are signed movements, so summing them per Karat and
                    // Purity pair gives each pair's balance; pairs at zero or below are dropped.
                    var scrapPools = vaultTxsRaw.GroupBy(x => new { x.Karat, x.Purity })
                                           .Select(g => new { Karat = g.Key.Karat, Purity = g.Key.Purity, Weight = g.Sum(x => x.Weight) })
                                           .Where(x => x.Weight > 0).ToList();
                                           
                    decimal remainingPureGoldToDeduct = GoldHelper.To24kEquivalent(request.NetWeight, tray.Purity);
                    
                    // Check if we have enough total pure gold across all scrap pools
                    decimal totalScrapPure = scrapPools.Sum(x => GoldHelper.To24kEquivalent(x.Weight, x.Purity));
                    // Same 0.01 pure-gram tolerance as the supplier branch, checked against the
                    // total across all purity pools.
                    if (totalScrapPure < remainingPureGoldToDeduct - 0.01m)
                        throw new InvalidOperationException("رصيد الذهب الكسر في الخزنة غير كافِ لإضافة هذه القطعة بعد حساب فرق العيار. قم بشراء ذهب أولاً.");

                    foreach (var pool in scrapPools)
                    {
                        if (remainingPureGoldToDeduct <= 0) break;

                        decimal poolPureWeight = GoldHelper.To24kEquivalent(pool.Weight, pool.Purity);
                        decimal pureGoldToDeduct = Math.Min(poolPureWeight, remainingPureGoldToDeduct);

                        decimal rawWeightToDeduct = (pureGoldToDeduct * 1000m) / pool.Purity;
                        rawWeightToDeduct = GoldHelper.RoundGoldValue(rawWeightToDeduct, 3);
                        if (rawWeightToDeduct <= 0) continue;
                        // Each draw is recorded as a new negative vault entry tagged with the tray
                        // barcode, so the grouped balance above drops by that amount on the next
                        // read.
                        var tx = new ScrapVaultTransaction(pool.Karat, pool.Purity, -rawWeightToDeduct, "Scrap Usage (Converted)", tray.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(tx);

                        remainingPureGoldToDeduct -= pureGoldToDeduct;
                    }
                }

                // Runs only for scrap, after the vault entries are queued, so the accounting entry
                // and the withdrawals commit or roll back together.
                if (request.GoldSource == "مشتريات من زبون (كسر)")
                {
                    // إضافة قطعة مكسورة إلى صينية: اخصم الوزن الصافي فقط من خزنة الكسر
                    // وسجّل رأس السكراب لقطعة الصينية حتى لا يبقى المخزن أجوف عند البيع أو الجرد.
                    await _accountingEngine.RecordScrapToFinishedTransferAsync(
                        tray.Barcode, request.NetWeight, tray.Karat, tray.Purity, 0m, cancellationToken);
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            // Any failure, including the validation throws inside the try, undoes all pending
            // changes, and the original exception is then rethrown.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
