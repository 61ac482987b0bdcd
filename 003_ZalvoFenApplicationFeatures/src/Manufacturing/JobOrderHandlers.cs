/*
 * Handles the job-order workflow between the shop and its workshops: issuing gold, receiving it
 * back (in the other part of this class), listing pending orders and totalling gold held by
 * workshops. Issuing validates input and then, in one serializable transaction, does four things.
 * It creates the order, raises the workshop's gold and possibly its debt, and posts the issue
 * journal at the sent purity. It also takes the weight from its source, either a purchase item and
 * its linked gold item or the scrap vault. The order itself stores no purity, so receiving reads
 * it back from that issue journal through GetSentPurityAsync. The two queries only read and do not
 * track entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Manufacturing
{
    public partial class JobOrderHandlers :
        IRequestHandler<IssueJobOrderCommand, Guid>,
        IRequestHandler<ReceiveJobOrderCommand, Guid>,
        IRequestHandler<GetActiveJobOrdersQuery, List<ManufacturingOrderDto>>,
        IRequestHandler<GetTotalGoldInWorkshopsQuery, decimal>
    {
        /// <summary>
        /// This unit of work is shared by both parts of the class; the handlers begin, commit and
        /// roll back their transactions through it.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        private static readonly decimal WipTolerance = 0.01m;
        private readonly Accounting.IAccountingEngine _accountingEngine;
        private readonly Application.Common.Interfaces.IAuthorizationService _auth;

        public JobOrderHandlers(IUnitOfWork unitOfWork, Accounting.IAccountingEngine accountingEngine, Application.Common.Interfaces.IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _accountingEngine = accountingEngine;
            _auth = auth;
        }

        public async Task<Guid> Handle(IssueJobOrderCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(Domain.Enums.UserRole.Accountant);
            await Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
            // A sent weight of zero is rejected, while estimated fees of zero are accepted.
            if (request.SentRawWeight <= 0)
                throw new Exception("الوزن المرسل يجب أن يكون أكبر من الصفر.");
            if (request.EstimatedWorkshopFees < 0)
                throw new Exception("لا يمكن أن تكون الأجور التقديرية سالبة.");

            // Issue at the stock's real purity when it is given, otherwise at the
            // nominal purity of the sent karat.
            decimal sentPurity = request.SentPurity > 0 ? request.SentPurity : GoldHelper.GetPurity(request.SentKarat);

            // Without a source purchase item the gold comes from the scrap vault, and this flag
            // tells the accounting engine so.
            bool isInternalTransfer = !request.SourcePurchaseItemId.HasValue;

            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            try
            {
                var workshop = await _unitOfWork.Repository<Workshop>().GetByIdAsync(request.WorkshopId);
                if (workshop == null) throw new Exception("الورشة غير موجودة.");

                // The order number comes from the local clock to the second; GetSentPurityAsync
                // later finds the issue journal by this number.
                string orderNumber = $"JOB-{DateTime.Now:yyyyMMddHHmmss}";
                // The order records the karat but not the purity; sentPurity goes only to the
                // accounting call below.
                var jobOrder = new ManufacturingOrder(orderNumber, request.WorkshopId, request.SentRawWeight, request.SentKarat, request.EstimatedWorkshopFees);

                // The workshop's gold rises by the raw sent weight, and receiving releases it
                // again through RemoveGold.
                workshop.AddGold(request.SentRawWeight);

                // Only the exact payment method "Debt" adds the estimated fees to the workshop's
                // debt.
                if (request.PaymentMethod == "Debt")
                {
                    workshop.AddDebt(request.EstimatedWorkshopFees);
                }

                // The journal is posted before the order is added to its repository; both land in
                // the same save and commit.
                await _accountingEngine.RecordManufacturingIssueAsync(jobOrder, request.PaymentMethod, cancellationToken, sentPurity, isInternalTransfer);

                _unitOfWork.Repository<Workshop>().Update(workshop);
                await _unitOfWork.Repository<ManufacturingOrder>().AddAsync(jobOrder);

                if (request.SourcePurchaseItemId.HasValue)
                {
                    var invoice = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                        .Include(x => x.Items)
                        .FirstOrDefaultAsync(x => x.Items.Any(i => i.Id == request.SourcePurchaseItemId.Value), cancellationToken);

                    // If no invoice or item matches the Id, the order is still issued without
                    // deducting from any source.
                    if (invoice != null)
                    {
                        var purchaseItem = invoice.Items.FirstOrDefault(i => i.Id == request.SourcePurchaseItemId.Value);
                        if (purchaseItem != null)
                        {
                            // A converted item, or one whose remaining weight is below the sent
                            // weight, stops the issue and rolls everything back.
                            if (purchaseItem.IsConverted || purchaseItem.RemainingWeight < request.SentRawWeight)
                                throw new InvalidOperationException($"الوزن المرسل ({request.SentRawWeight}g) يتجاوز الرصيد المتبقي لصنف الشراء ({purchaseItem.RemainingWeight}g).");

                            purchaseItem.ConsumeWeight(request.SentRawWeight);
                            _unitOfWork.Repository<PurchaseInvoice>().Update(invoice);

                            if (purchaseItem.GoldItemId.HasValue)
                            {
                                var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(purchaseItem.GoldItemId.Value);
                                if (goldItem != null)
                                {
                                    // Sending more than the net weight throws, so only an equal or
                                    // smaller amount reaches the branch below. For example, gross
                                    // 12 g and net 10 g with 4 g sent leaves gross 12 - 4 × 12 /
                                    // 10 = 7.2 g and net 6 g, while sending all 10 g deducts every
                                    // piece.
                                    if (request.SentRawWeight > goldItem.NetWeight)
                                        throw new Exception($"الوزن المرسل ({request.SentRawWeight}g) أكبر من الوزن المتوفر للقطعة ({goldItem.NetWeight}g). لا يمكن تجاوز الكمية الموجودة.");

                                    // Deducts the pieces only when the whole net weight is sent,
                                    // passing the sent weight as both gross and net. A part sent
                                    // takes only its weight, the gross in the item's gross-to-net
                                    // ratio, and leaves the pieces.
                                    if (request.SentRawWeight >= goldItem.NetWeight)
                                        goldItem.DeductBulkSale(goldItem.PieceCount, request.SentRawWeight, request.SentRawWeight);
                                    else
                                        goldItem.UpdateDetails(goldItem.GrossWeight - request.SentRawWeight * goldItem.GrossWeight / goldItem.NetWeight,
                                            goldItem.NetWeight - request.SentRawWeight, null, null, null, null, null, null);
                                    _unitOfWork.Repository<GoldItem>().Update(goldItem);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Deduct from the scrap vault by karat AND purity.
                    var availableToCut = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                        .Where(x => x.Karat == request.SentKarat && x.Purity == sentPurity)
                        .SumAsync(x => x.Weight, cancellationToken);

                    // The available balance is the signed sum of vault entries matching both karat
                    // and exact purity, so stock of the same karat at another purity does not
                    // count.
                    if (request.SentRawWeight > availableToCut)
                        throw new Exception($"الوزن المرسل ({request.SentRawWeight}g) أكبر من الرصيد المتوفر في خزنة الكسر لعيار {request.SentKarat} بنقاوة {sentPurity:0.##} ({availableToCut}g). لا يمكن سحب كمية غير متوفرة.");

                    // A negative weight records the withdrawal and references the order number.
                    var vaultTx = new ScrapVaultTransaction(request.SentKarat, sentPurity, -request.SentRawWeight, "إرسال للورشة", orderNumber);
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(vaultTx);
                }

                // A single save persists the order, workshop, journal and source changes together
                // before the commit.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                return jobOrder.Id;
            }
            catch
            {
                // After the rollback, the original exception is rethrown unchanged.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// The purity of the stock that a job order sent, read from the issue journal's
        /// gold debit on account 1320. Falls back to the karat ratio when no purity was posted.
        /// </summary>
        private async Task<decimal> GetSentPurityAsync(
            ManufacturingOrder order, CancellationToken cancellationToken)
        {
            // It matches lines from any entry with the order's reference number that debit gold to
            // workshop trusts. With no such line, FirstOrDefault yields 0, which selects the
            // fallback.
            var issuePurity = await _unitOfWork.Repository<JournalEntry>().Query()
                .AsNoTracking()
                .Where(e => e.ReferenceNumber == order.OrderNumber)
                .SelectMany(e => e.Lines)
                .Where(l => l.Account!.AccountCode == Accounting.AccountCodes.WorkshopTrusts
                            && l.DebitGold > 0)
                .Select(l => l.Purity)
                .FirstOrDefaultAsync(cancellationToken);

            // A zero or negative posted purity is treated as missing and falls back to the karat's
            // nominal purity.
            return issuePurity > 0 ? issuePurity : GoldHelper.GetPurity(order.SentKarat);
        }

        /// <summary>
        /// Lists the pending job orders, newest first.
        /// </summary>
        public async Task<List<ManufacturingOrderDto>> Handle(GetActiveJobOrdersQuery request, CancellationToken cancellationToken)
        {
            // Workshop is included so that its name can go into each DTO without extra queries.
            var pending = await _unitOfWork.Repository<ManufacturingOrder>().Query()
                .AsNoTracking()
                .Include(x => x.Workshop)
                .Where(x => x.Status == "Pending")
                .OrderByDescending(x => x.OrderDate)
                .ToListAsync(cancellationToken);

            // A missing workshop shows as "N/A"; the last four DTO values are always zeros and an
            // empty string.
            return pending.Select(x => new ManufacturingOrderDto(
                x.Id, x.OrderNumber, x.WorkshopId, x.Workshop?.Name ?? "N/A",
                x.SentRawWeight, x.SentKarat, x.EstimatedWorkshopFees,
                x.Status, x.OrderDate, 0m, 0m, 0m, "")
            ).ToList();
        }

        // Total gold currently held by all workshops.
        public async Task<decimal> Handle(GetTotalGoldInWorkshopsQuery request, CancellationToken cancellationToken)
        {
            // The figure is summed from each workshop's stored TotalGoldWithWorkshop rather than
            // from the orders.
            return await _unitOfWork.Repository<Workshop>().Query()
                .AsNoTracking()
                .SumAsync(x => x.TotalGoldWithWorkshop, cancellationToken);
        }
    }
}
