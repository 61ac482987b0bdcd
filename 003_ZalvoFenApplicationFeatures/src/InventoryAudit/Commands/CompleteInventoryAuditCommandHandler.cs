/*
 * Finishes an inventory audit session through one of three routes, chosen in order by the request
 * and by which optional services were injected. With the approval service in single-shop mode and
 * an 8-byte expected row version, the approval service completes the session for the admin
 * resolved from the session. With the approval service present and SQL credentials supplied, the
 * caller must hold the Admin role and the approval service completes the session with those
 * credentials. Otherwise the handler opens a serializable transaction, takes an application lock,
 * and runs checks that block with InventoryAuditCompletionBlockedException.
 * ThrowApprovalNotEnabled then rejects, ahead of code that adjusts stock, completes the session
 * and posts variances to the accounting engine.
 */
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Exceptions;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// ترحيل تسوية الجرد (الفروقات فقط) — لا يحدّث IsAudited لكل صنف.
/// </summary>
public class CompleteInventoryAuditCommandHandler : IRequestHandler<CompleteInventoryAuditCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly Common.Interfaces.IAuthorizationService _auth;
    /// <summary>
    /// Optional. When it is null, a failed commit is reported as an Unknown outcome and is never
    /// treated as committed.
    /// </summary>
    private readonly Common.Interfaces.IInventoryAuditCommitVerifier? _commitVerifier;
    /// <summary>
    /// Optional. When it is null, both delegated routes in Handle are skipped and the request goes
    /// down the in-transaction route.
    /// </summary>
    private readonly Common.Interfaces.IInventoryAuditApprovalService? _approvalService;
    /// <summary>
    /// Optional session passed on to InventoryAuditOperator.RequireAsync in single-shop mode, which
    /// turns it into the approving admin.
    /// </summary>
    private readonly Common.Interfaces.IUserSession? _authenticatedSession;

    /// <summary>مهلة انتظار قفل الاعتماد داخل المعاملة.</summary>
    public const int ApprovalLockTimeoutMilliseconds = 5000;

    /// <summary>
    /// The last three dependencies default to null, so the handler can be built with only the unit
    /// of work, accounting engine and authorization service.
    /// </summary>
    public CompleteInventoryAuditCommandHandler(
        IUnitOfWork unitOfWork,
        IAccountingEngine accountingEngine,
        Common.Interfaces.IAuthorizationService auth,
        Common.Interfaces.IInventoryAuditCommitVerifier? commitVerifier = null,
        Common.Interfaces.IInventoryAuditApprovalService? approvalService = null,
        Common.Interfaces.IUserSession? authenticatedSession = null)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
        _commitVerifier = commitVerifier;
        _approvalService = approvalService;
        _authenticatedSession = authenticatedSession;
    }

    /// <summary>
    /// Returns true on every success path. Every refusal is an exception, not a false result.
    /// </summary>
    public async Task<bool> Handle(CompleteInventoryAuditCommand request, CancellationToken cancellationToken)
    {
        // Every route, single-shop included, needs an authenticated user. The Admin role check
        // comes only after the single-shop branch.
        _auth.RequireAuthenticated();

        // وضع المحل الواحد: مصادقة المدير الأصيل بالجلسة ثم الاعتماد المطابق بنسخة صف الجلسة.
        if (_approvalService?.IsSingleShopMode == true
            && request.ExpectedSessionRowVersion?.Length == 8)
        {
            // Each route runs the daily-closure check before any lock, transaction or delegated
            // call, so a closed day stops the request before anything is touched.
            if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
                throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
            // In this mode the approver id comes from the verified session user, not from
            // request.ApproverEmployeeId.
            var verifiedAdmin = await InventoryAuditOperator.RequireAsync(
                _unitOfWork, _authenticatedSession, cancellationToken);
            // The row version lets the approval service complete only the exact session state the
            // screen saw.
            await _approvalService.CompleteMatchedLocallyAsync(
                request.SessionId,
                request.ExpectedSessionRowVersion,
                verifiedAdmin.Id,
                cancellationToken);
            return true;
        }

        // مسار الاعتماد بحساب SQL: يبقى إلزام دور المدير.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        // This route needs a non-null password and a non-blank login, but an empty password string
        // still passes. The row version must again be exactly 8 bytes, or the request falls
        // through to the in-transaction route.
        if (_approvalService is not null
            && request.ApprovalSqlPassword is not null
            && !string.IsNullOrWhiteSpace(request.ApprovalSqlLogin)
            && request.ExpectedSessionRowVersion?.Length == 8)
        {
            if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
                throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
            // An empty approver id is refused before any credentials are passed on.
            if (request.ApproverEmployeeId == Guid.Empty)
                throw new System.UnauthorizedAccessException(
                    "تعذر تحديد المستخدم المسؤول الذي اعتمد الجرد.");
            await _approvalService.CompleteMatchedAsync(
                request.SessionId,
                request.ExpectedSessionRowVersion,
                request.ApproverEmployeeId,
                request.ApprovalSqlLogin,
                request.ApprovalSqlPassword,
                cancellationToken);
            return true;
        }

        // Checked before the transaction opens, so a closed day never takes the database lock.
        if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
        // تسلسل الترحيل على مستوى قاعدة البيانات قبل أي قراءة حالة —
        // يمنع سباق جهازين حول نفس الجلسة.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        // Any exception below, including each block exception, reaches the outer catch, which
        // rolls back the transaction before rethrowing.
        try
        {
            // قفل على مستوى التطبيق يُؤخذ أول شيء داخل المعاملة كي يبقى حصرياً طوال الترحيل.
            var lockOutcome = await _unitOfWork.AcquireTransactionLockAsync(
                ApprovalLockResource(request.SessionId),
                ApprovalLockTimeoutMilliseconds,
                cancellationToken);
            // A negative outcome means the lock was not obtained. The value is passed on as
            // SqlLockResult, so the caller can report it. Nothing has been written yet.
            if (lockOutcome < 0)
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.ApprovalInProgress,
                    "توجد عملية اعتماد أخرى لهذه الجلسة قيد التنفيذ أو تعذر حجزها. انتظر انتهاءها ثم أعد المحاولة؛ الجرد محفوظ ولم يتغير المخزون ولم يُنشأ أي قيد.",
                    sqlLockResult: lockOutcome);

            // This untracked read is taken after the lock, so no other completion of this session
            // can be in progress while it runs. Its RowVersion is compared later with the tracked
            // copy.
            var current = await _unitOfWork.Repository<InventoryAuditSession>().Query().AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == request.SessionId, cancellationToken);
            // Any status other than InProgress counts as not open, for example a session that
            // another device has already completed.
            if (current is null || current.Status != ZalvoFen.Domain.Enums.InventoryAuditSessionStatus.InProgress)
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.SessionNotOpen,
                    "جلسة الجرد غير موجودة أو لم تعد مفتوحة (ربما اعتُمدت من جهاز آخر). لم يُنفذ أي اعتماد أو تسوية.");

            // نحمّل الخطوط أولاً لنعرف مجموعة الأصناف قبل جلب المنتجات، مع تجاهل
            // مرشح الحذف المنطقي كي يُكشف حذف الصنف بعد اللقطة.
            var lines = await _unitOfWork.Repository<InventoryAuditLine>().Query().AsNoTracking()
                .Where(l => l.AuditSessionId == request.SessionId)
                .ToListAsync(cancellationToken);
            // Distinct keeps the item id list short when several lines point to the same item.
            var itemIds = lines.Select(l => l.GoldItemId).Distinct().ToList();
            // IgnoreQueryFilters is needed so that soft-deleted items still load and
            // DescribeStockChange can report them as deleted instead of absent.
            var products = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking()
                .IgnoreQueryFilters()
                .Where(x => itemIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken);

            // حماية من تغيّر المخزون بعد لقطة البدء: أي صنف مشمول في اللقطة تغيّر
            // بعدها يوقف الاعتماد، وتحمل الرسالة الأصناف المتغيّرة.
            var staleChanges = new List<string>();
            // Barcodes are kept apart from the descriptive messages so the exception can carry
            // them as data.
            var staleBarcodes = new List<string>();
            // A line is checked unless IsAddedAfterSnapshot is exactly true, so lines where it is
            // null count as snapshot lines.
            foreach (var snapshot in lines.Where(l => l.IsAddedAfterSnapshot != true))
            {
                // When the item did not load, currentItem stays null and DescribeStockChange
                // reports that it no longer exists.
                products.TryGetValue(snapshot.GoldItemId, out var currentItem);
                var change = DescribeStockChange(snapshot, currentItem);
                if (change is not null)
                {
                    staleBarcodes.Add(snapshot.ItemBarcode);
                    staleChanges.Add($"{snapshot.ItemBarcode}: {change}");
                }
            }
            // The message lists at most 10 changes. With 13 changed items it shows the first 10
            // and then a count of 3 more. The exception still carries all 13 barcodes.
            if (staleChanges.Count > 0)
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.StockChangedSinceSnapshot,
                    $"تعذر اعتماد الجرد: تغيّر المخزون بعد بدء الجلسة — "
                    + $"{string.Join("، ", staleChanges.Take(10))}"
                    + (staleChanges.Count > 10 ? $" و{staleChanges.Count - 10} أصناف أخرى" : "")
                    + ". الجرد محفوظ ويحتاج مراجعة قبل الاعتماد؛ لم يتغير المخزون ولم يُنشأ أي قيد.",
                    staleBarcodes);

            // لا ترحيل إذا وُجد فرق في العدد غير مؤكد (صينية ممسوحة بدون وزن).
            var pendingCountReview = lines
                .Where(l => l.Status == AuditLineStatus.CountOnlyNeedsReview)
                .ToList();
            // This runs before the general unmatched check, so trays that need a weighed rescan
            // get their own block reason even though they are also not Matched.
            if (pendingCountReview.Any())
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.CountNeedsReview,
                    "يوجد فرق في عدد الصينية دون قياس وزن. أعد مسحها مع الوزن الفعلي قبل اعتماد الجرد؛ لم تُرحّل أي تسوية.",
                    pendingCountReview.Select(l => l.ItemBarcode).ToList());

            // أي بند غير مطابق يُوقف الاعتماد لأن اللقطة لا تحفظ أساساً يثبت سلامة التسوية.
            var unmatchedBarcodes = lines
                .Where(l => l.Status != AuditLineStatus.Matched)
                .Select(l => l.ItemBarcode)
                .ToList();
            // Any status other than Matched blocks here, whether Pending, Shortage or Extra.
            if (unmatchedBarcodes.Count > 0)
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.VarianceRequiresBaseline,
                    "لا يمكن اعتماد تسوية لهذه الجلسة: اللقطة لا تحتوي أساس الوزن الصافي والتكلفة والموقع الأصلي للتحقق من سلامتها. " +
                    "الجرد محفوظ ويمكن استئنافه للمراجعة؛ لم تُجر أي تسوية.",
                    unmatchedBarcodes);

            // كل بند يحتاج أساساً كاملاً في اللقطة؛ الجلسة القديمة (v1) تُعطى رسالة خاصة
            // لأن المعيب فيها غياب حقول الأساس من اللقطة نفسها.
            var nonVerifiableLines = lines
                .Where(l => !InventoryAuditSnapshotBaseline.HasCompleteBaseline(current, l))
                .ToList();
            // The reason code is SnapshotBaselineIncomplete in both branches. Only the message
            // differs.
            if (nonVerifiableLines.Count > 0)
            {
                var nonVerifiableBarcodes = nonVerifiableLines.Select(l => l.ItemBarcode).ToList();
                // Sessions with SnapshotVersion below 2 get a message saying the whole snapshot
                // lacks a baseline. Newer sessions are told that the items were added after the
                // snapshot, capped at 10 barcodes like the stale list.
                if (current.SnapshotVersion < 2)
                    throw new InventoryAuditCompletionBlockedException(
                        InventoryAuditCompletionBlockReason.SnapshotBaselineIncomplete,
                        "لا يمكن اعتماد هذه الجلسة القديمة: لقطة البدء لا تحفظ الوزن الصافي وتكلفة الشراء والموقع الأصلي ونسخة السجل، فلا يمكن إثبات أن المخزون لم يتغير. الجرد محفوظ ويمكن استئنافه ومراجعته؛ لم يتغير المخزون ولم يُنشأ أي قيد.",
                        nonVerifiableBarcodes);
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.SnapshotBaselineIncomplete,
                    $"لا يمكن اعتماد الجرد: أصناف أُضيفت بعد لقطة البدء ولا تملك قيماً أصلية موثوقة — " +
                    $"{string.Join("، ", nonVerifiableBarcodes.Take(10))}" +
                    (nonVerifiableBarcodes.Count > 10 ? $" و{nonVerifiableBarcodes.Count - 10} أصناف أخرى" : "") +
                    ". الجرد محفوظ ويمكن استئنافه ومراجعته؛ لم يتغير المخزون ولم يُنشأ أي قيد.",
                    nonVerifiableBarcodes);
            }

            // ThrowApprovalNotEnabled always throws, so the in-transaction route ends here in
            // rejection with nothing written.
            ThrowApprovalNotEnabled();

            // This tracked copy is the one that gets changed. Its row version must match the
            // untracked read byte for byte, or the screen's data is treated as stale.
            var trackedSession = await _unitOfWork.Repository<InventoryAuditSession>().Query()
                .FirstOrDefaultAsync(x => x.Id == request.SessionId, cancellationToken);
            if (trackedSession is null
                || trackedSession.Status != ZalvoFen.Domain.Enums.InventoryAuditSessionStatus.InProgress
                || !trackedSession.RowVersion.AsSpan().SequenceEqual(current.RowVersion))
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.StaleSessionInScreen,
                    "بيانات الجلسة في هذه الشاشة قديمة مقارنة بقاعدة البيانات. أعد فتح الجلسة ثم حاول الاعتماد؛ لم يتغير شيء.");

            // Totals cover every line whatever its status and are passed to CompleteSession.
            decimal totalExpectedWeight = 0m;
            decimal totalScannedWeight = 0m;
            int totalExpectedPieces = 0;
            int totalScannedPieces = 0;
            // Keyed by the line instance. The loss and gain groups below read from it and fall
            // back to 0 for lines that are not present.
            var lineVarianceAmount = new Dictionary<InventoryAuditLine, decimal>();
            foreach (var line in lines)
            {
                totalExpectedWeight += line.ExpectedWeight;
                totalScannedWeight += line.ScannedWeight;
                totalExpectedPieces += line.ExpectedPieces;
                totalScannedPieces += line.ScannedPieces;
                products.TryGetValue(line.GoldItemId, out var item);

                // صنف مسجل مفقوداً وعُثر عليه في هذا الجرد يعود إلى المعرض.
                if (line.Status != AuditLineStatus.Pending
                    && item is not null
                    && item.LocationStatus == ZalvoFen.Domain.Enums.LocationStatus.Missing)
                {
                    item.UpdateStatus(ZalvoFen.Domain.Enums.LocationStatus.InShowroom);
                    _unitOfWork.Repository<GoldItem>().Update(item);
                }

                // A line that was never scanned becomes Missing, and so does its item when the
                // item exists. The continue skips the variance logic for it.
                if (line.Status == AuditLineStatus.Pending)
                {
                    line.MarkAsMissing();
                    if (item is not null)
                    {
                        lineVarianceAmount[line] = 0m;
                        item.UpdateStatus(ZalvoFen.Domain.Enums.LocationStatus.Missing);
                        _unitOfWork.Repository<GoldItem>().Update(item);
                    }
                    continue;
                }

                // Lines whose status is neither Shortage nor Extra need no stock adjustment.
                if (line.Status != AuditLineStatus.Shortage && line.Status != AuditLineStatus.Extra)
                    continue;

                // For non-bulk items, or items that did not load, an excess weight above 10 is
                // refused outright.
                if (line.Status == AuditLineStatus.Extra
                    && (item is null || !item.IsBulkItem)
                    && line.VarianceWeight > 10m)
                    throw new InvalidOperationException(
                        $"لا يمكن تسجيل زيادة في الوزن تتجاوز 10 غرام للصنف {line.ItemBarcode} كإجراء حماية. يرجى التحقق من الميزان أو إدخال القيمة الصحيحة.");

                // Worked example: tray gross 80 plus an earlier missing part of 20 gives 100
                // gross; net 90, cost 900, so 10 per gram. Scanning 70 gives missing gross 30,
                // remaining net 60, missing net 30, missing cost 300 and remaining cost 600.
                if (item is not null && item.IsBulkItem)
                {
                    // الصينية: يُجمع الأصل مع أجزائها المفقودة السابقة ثم يُعاد فصل الفاقد.
                    var missingBarcode = item.Barcode + "-M";
                    // StartsWith matches every Missing item whose barcode begins with the suffixed
                    // tray barcode.
                    var missingParts = await _unitOfWork.Repository<GoldItem>().Query()
                        .Where(x => x.Barcode.StartsWith(missingBarcode)
                            && x.LocationStatus == ZalvoFen.Domain.Enums.LocationStatus.Missing)
                        .ToListAsync(cancellationToken);

                    var totalGross = item.GrossWeight + missingParts.Sum(m => m.GrossWeight);
                    var totalNet = item.NetWeight + missingParts.Sum(m => m.NetWeight);
                    var totalPieces = item.PieceCount + missingParts.Sum(m => m.PieceCount);
                    var totalCost = item.PurchasePrice + missingParts.Sum(m => m.PurchasePrice);
                    // A zero net total gives a cost per gram of 0 and avoids dividing by zero, so
                    // the missing cost is then 0.
                    var costPerGram = totalNet > 0m ? totalCost / totalNet : 0m;

                    // The scan is compared with the combined totals, so a tray may recover weight
                    // that was earlier split off as missing, but not exceed it.
                    if (line.ScannedWeight > totalGross || line.ScannedPieces > totalPieces)
                        throw new InvalidOperationException(
                            $"لا يمكن إدخال عدد ({line.ScannedPieces}) أو وزن ({line.ScannedWeight}) أكبر من الأصلي للصينية {item.Barcode}");

                    // Earlier missing parts are deleted, and at most one new part is created
                    // below, so a tray keeps a single current missing record.
                    foreach (var part in missingParts)
                        _unitOfWork.Repository<GoldItem>().Delete(part);

                    var missingGross = Math.Max(0m, totalGross - line.ScannedWeight);
                    var missingPieces = Math.Max(0, totalPieces - line.ScannedPieces);
                    var remainingNet = Math.Max(0m, totalNet - missingGross);
                    // This clamp keeps the tray's net weight from exceeding its scanned gross. It
                    // takes effect only when the combined net is larger than the combined gross.
                    if (remainingNet > line.ScannedWeight)
                        remainingNet = line.ScannedWeight;
                    var missingNet = totalNet - remainingNet;
                    // Rounding to 2 places could push the missing cost above the total. The cap
                    // keeps remainingCost from going negative.
                    var missingCost = Math.Min(totalCost, Math.Round(missingNet * costPerGram, 2));
                    var remainingCost = totalCost - missingCost;

                    // When the scan equals the combined totals, no missing part is created and the
                    // tray takes back all its weight and pieces.
                    if (missingGross > 0m || missingPieces > 0)
                    {
                        // The new part copies the tray's descriptive and pricing fields and
                        // carries the missing gross, net, pieces and cost in Missing status.
                        var missingItem = new GoldItem(
                            missingBarcode,
                            item.ProductName,
                            item.ItemType,
                            item.Karat,
                            item.Purity,
                            missingGross,
                            missingNet,
                            item.LaborCost,
                            item.StoneCost,
                            item.ProfitMargin,
                            item.SupplierName,
                            missingCost,
                            item.PurchaseGoldRate,
                            true,
                            missingPieces,
                            ZalvoFen.Domain.Enums.LocationStatus.Missing);
                        await _unitOfWork.Repository<GoldItem>().AddAsync(missingItem);
                    }

                    // The tray is set to the scanned gross weight and pieces, with the remaining
                    // net weight and cost.
                    item.UpdateDetails(
                        line.ScannedWeight,
                        remainingNet,
                        null,
                        null,
                        null,
                        null,
                        null,
                        remainingCost,
                        null,
                        null,
                        null,
                        line.ScannedPieces);
                    _unitOfWork.Repository<GoldItem>().Update(item);
                }

                // Every Shortage or Extra line that reaches here records an amount of 0.
                lineVarianceAmount[line] = 0m;
            }

            // CompleteSession receives the totals gathered across all lines in the loop.
            trackedSession.CompleteSession(totalExpectedWeight, totalScannedWeight, totalExpectedPieces, totalScannedPieces);
            _unitOfWork.Repository<InventoryAuditSession>().Update(trackedSession);

            // Losses are grouped by karat and purity. A Missing line counts its full expected
            // weight, while a Shortage line counts the absolute value of its variance, whatever
            // its sign.
            var losses = lines
                .Where(l => l.Status == AuditLineStatus.Missing || l.Status == AuditLineStatus.Shortage)
                .GroupBy(l => new { l.Karat, l.Purity })
                .Select(g => new
                {
                    g.Key.Karat,
                    g.Key.Purity,
                    Weight = g.Sum(l => l.Status == AuditLineStatus.Missing ? l.ExpectedWeight : Math.Abs(l.VarianceWeight)),
                    Amount = g.Sum(l => lineVarianceAmount.TryGetValue(l, out var amount) ? amount : 0m)
                })
                .ToList();
            // Gains add VarianceWeight as it stands, with no absolute value, unlike shortages.
            var gains = lines
                .Where(l => l.Status == AuditLineStatus.Extra)
                .GroupBy(l => new { l.Karat, l.Purity })
                .Select(g => new
                {
                    g.Key.Karat,
                    g.Key.Purity,
                    Weight = g.Sum(l => l.VarianceWeight),
                    Amount = g.Sum(l => lineVarianceAmount.TryGetValue(l, out var amount) ? amount : 0m)
                })
                .ToList();

            if (losses.Any() || gains.Any())
            {
                foreach (var loss in losses)
                {
                    // Groups with no positive weight are skipped. A loss goes in the first weight
                    // and amount slots and a gain goes in the second ones, with zeros in the other
                    // pair.
                    if (loss.Weight > 0m)
                        await _accountingEngine.RecordInventoryAuditVarianceAsync(
                            trackedSession.SessionNumber, loss.Weight, 0m, loss.Karat, loss.Purity,
                            cancellationToken, loss.Amount, 0m);
                }
                foreach (var gain in gains)
                {
                    if (gain.Weight > 0m)
                        await _accountingEngine.RecordInventoryAuditVarianceAsync(
                            trackedSession.SessionNumber, 0m, gain.Weight, gain.Karat, gain.Purity,
                            cancellationToken, 0m, gain.Amount);
                }
            }

            // Session, line and item changes and any accounting writes are saved in this one call
            // before the commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            try
            {
                // CancellationToken.None is passed so a cancelled request cannot abort the commit
                // partway.
                await _unitOfWork.CommitTransactionAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                // A failed commit may still have been applied on the server, so after rolling back
                // the verifier decides: Committed returns true, NotCommitted and Unknown each
                // raise their own exception, which wraps the original failure.
                await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
                var outcome = _commitVerifier is null
                    ? InventoryAuditCommitOutcome.Unknown
                    : await _commitVerifier.VerifyCompletionAsync(trackedSession, CancellationToken.None);
                if (outcome == InventoryAuditCommitOutcome.Committed)
                    return true;
                throw outcome == InventoryAuditCommitOutcome.NotCommitted
                    ? new InventoryAuditCommitOutcomeNotCommittedException(
                        request.SessionId,
                        "Complete",
                        exception)
                    : new InventoryAuditCommitOutcomeUnknownException(
                        request.SessionId,
                        "Complete",
                        exception);
            }

            return true;
        }
        catch
        {
            // Also reached by exceptions thrown from the commit-failure handler above, which has
            // already rolled back once.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// اسم مورد القفل التطبيقي لجلسة الجرد: بادئة ثابتة ومعرّف الجلسة بلا فواصل،
    /// لا يحتوي حقولاً حساسة.
    /// </summary>
    public static string ApprovalLockResource(Guid sessionId)
        => "ZalvoFen.InventoryAudit.Complete:" + sessionId.ToString("N");

    /// <summary>
    /// يصف تغيّراً في الصنف منذ لقطة البدء، أو null إن لم يتغيّر شيء. حالة المخزون
    /// تُفحص أولاً، ثم الباركود والنوع والوزن والعدد والعيار والنقاوة مقارنةً بقيم اللقطة.
    /// </summary>
    /// <param name="snapshot">بند اللقطة الموثّقة حالتها.</param>
    /// <param name="current">القيمة الحاضرة للصنف أو null إن اختفى.</param>
    private static string? DescribeStockChange(InventoryAuditLine snapshot, GoldItem? current)
    {
        // Checks run from the most serious change down and return the first one found, so a sold
        // item is reported as sold even if its weight also changed.
        if (current is null)
            return "لم يعد موجوداً";
        if (current.IsDeleted)
            return "حُذف";
        switch (current.LocationStatus)
        {
            case ZalvoFen.Domain.Enums.LocationStatus.Sold:
                return "بيع";
            case ZalvoFen.Domain.Enums.LocationStatus.Reserved:
                return "محجوز في سلة بيع";
            case ZalvoFen.Domain.Enums.LocationStatus.Missing:
                return "مسجل مفقوداً";
            case ZalvoFen.Domain.Enums.LocationStatus.Scrap:
                return "حُوّل إلى كسر";
            case ZalvoFen.Domain.Enums.LocationStatus.Archived:
                return "أُرشف/دُمج";
        }
        // Any status other than InVault or InShowroom that is not named above is reported as
        // having left storage.
        if (current.LocationStatus != ZalvoFen.Domain.Enums.LocationStatus.InVault
            && current.LocationStatus != ZalvoFen.Domain.Enums.LocationStatus.InShowroom)
            return "خرج من المخزن/المعرض";

        var parts = new List<string>();
        if (current.Barcode != snapshot.ItemBarcode) parts.Add("الباركود");
        if (current.IsBulkItem != snapshot.IsBulkItem) parts.Add("نوع الصنف");
        if (current.GrossWeight != snapshot.ExpectedWeight)
            parts.Add($"الوزن القائم {snapshot.ExpectedWeight:0.###}→{current.GrossWeight:0.###}");
        // A non-bulk item counts as 1 piece whatever its PieceCount field holds, to match how
        // snapshot pieces are compared.
        var currentPieces = current.IsBulkItem ? current.PieceCount : 1;
        if (currentPieces != snapshot.ExpectedPieces)
            parts.Add($"العدد {snapshot.ExpectedPieces}→{currentPieces}");
        if (current.Karat != snapshot.Karat) parts.Add("العيار");
        if (current.Purity != snapshot.Purity) parts.Add("النقاوة");
        // Field changes are joined into one description. An empty list returns null, which means
        // the item is unchanged.
        return parts.Count > 0 ? "تغيّر " + string.Join("، ", parts) : null;
    }

    // الاعتماد اليدوي موقوف حتى تكتمل فحوص الأمان وتُعتمد قواعد الاعتماد؛ رفض بلا أثر.
    private static void ThrowApprovalNotEnabled()
    {
        // This throws on every call, before any write, so the transaction is rolled back with
        // nothing changed.
        throw new InventoryAuditCompletionBlockedException(
            InventoryAuditCompletionBlockReason.ApprovalRulesNotEnabled,
            "لا يتوفر اعتماد الجرد حالياً حتى تكتمل فحوص الأمان وتُعتمد قواعد الاعتماد. " +
            "الجلسة محفوظة ويمكن استئنافها؛ لم يتغير المخزون ولم يُكتب تاريخ الإكمال أو أي نتيجة اعتماد، ولم يُنشأ أي قيد محاسبي.");
    }
}
