/*
 * Handles purchase-invoice commands and queries through MediatR: creating, editing and
 * soft-deleting supplier invoices, and reading them back as DTOs. Writes run inside a serializable
 * unit-of-work transaction. They post their ledger entries through the accounting engine and turn
 * each shop-paid extra expense into a separate Expense record linked back to its invoice line. An
 * edit never changes an invoice in place. It reverses the old journal entries and expenses,
 * soft-deletes the old invoice and records a new one with a fresh number but the original date.
 * Every write path rolls back and detaches tracked entities on any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Purchases
{
    /// <summary>
    /// One class answers seven request types. The create, update and delete handlers require the
    /// Admin role, while the query handlers make no role check.
    /// </summary>
    public class PurchaseInvoiceHandlers :
        IRequestHandler<CreatePurchaseInvoiceCommand, string>,
        IRequestHandler<GetPurchaseInvoicesQuery, List<PurchaseInvoiceDto>>,
        IRequestHandler<GetUnconvertedPurchasesQuery, List<UnconvertedPurchaseItemDto>>,
        IRequestHandler<GetPurchaseInvoiceByIdQuery, PurchaseInvoiceDto>,
        IRequestHandler<GetPurchaseInvoiceByNumberQuery, PurchaseInvoiceDto>,
        IRequestHandler<UpdatePurchaseInvoiceCommand, string>,
        IRequestHandler<DeletePurchaseInvoiceCommand, Unit>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAccountingEngine _accountingEngine;
        private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;
        /// <summary>
        /// Optional. When it is absent, or it has neither a user name nor a user id, expenses
        /// created from invoices are recorded as made by System.
        /// </summary>
        private readonly ICurrentUserService? _currentUser;

        public PurchaseInvoiceHandlers(
            IUnitOfWork unitOfWork,
            IAccountingEngine accountingEngine,
            ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth,
            ICurrentUserService? currentUser = null)
        {
            _unitOfWork = unitOfWork;
            _accountingEngine = accountingEngine;
            _auth = auth;
            _currentUser = currentUser;
        }

        /// <summary>
        /// يتحقق من صحة مصاريف الفاتورة قبل تسجيلها محاسبياً.
        /// - كل مصروف: مبلغ موجب + عملة IQD/USD + حد الأطوال.
        /// - المصروف الذي "ينزل على الصندوق" (ShopExpense) يجب أن يكون له اسم مصروف فعلي
        ///   (ليس قسماً محجوزاً مثل "رواتب"/"ضريبة دخل") — وإلا كان رصيد هذا القسم سيُختلط
        ///   بالحركات المولَّدة داخلياً وتتشوّه أرصدة ومحاسبة الراتب/الضريبة.
        /// </summary>
        private static void ValidateExpenses(List<PurchaseExpenseInput>? expenses)
        {
            // A null expense list is valid and means the invoice has no extras. An empty list
            // passes the loop without effect.
            if (expenses == null) return;

            foreach (var exp in expenses)
            {
                // Every expense, whatever its payment method, needs a positive amount and a
                // currency of exactly IQD or USD.
                if (exp.Amount <= 0)
                    throw new InvalidOperationException("مبلغ المصروف الإضافي يجب أن يكون أكبر من صفر.");
                if (exp.Currency != "IQD" && exp.Currency != "USD")
                    throw new InvalidOperationException("عملة المصروف الإضافي يجب أن تكون دينار أو دولار.");
                // Lengths are measured after trimming, so surrounding spaces do not count toward
                // the 100 and 255 character limits, and a null value counts as length 0.
                if ((exp.ExpenseType?.Trim().Length ?? 0) > 100)
                    throw new InvalidOperationException("اسم نوع المصروف الإضافي طويل جداً (الحد 100 حرف).");
                if ((exp.Description?.Trim().Length ?? 0) > 255)
                    throw new InvalidOperationException("وصف المصروف الإضافي طويل جداً (الحد 255 حرفاً).");

                // Only lines paid as ShopExpense get the name checks below. Other payment methods
                // pass with a blank or any expense type.
                if (exp.PaymentMethod == "ShopExpense")
                {
                    if (string.IsNullOrWhiteSpace(exp.ExpenseType))
                        throw new InvalidOperationException("يجب كتابة نوع المصروف الإضافي.");
                    // A name is accepted only when routing sends it to the general operating
                    // expenses account. Any name routed to a different account code is refused.
                    if (ExpenseAccountRouting.ResolveAccountCode(exp.ExpenseType) != AccountCodes.OperatingExpenses)
                        throw new InvalidOperationException(
                            $"لا يمكن تسجيل مصروف فاتورة شراء باسم \"{exp.ExpenseType.Trim()}\" لأنه قسم محجوز. اختر اسماً آخر.");
                }
            }
        }

        /// <summary>
        /// ينشئ مصروفاً حقيقياً (ينزل من الصندوق) لكل مصروف إضافي في الفاتورة — مثل مصاريف
        /// تصليح/نقل خارج الصناعة — بحيث يدخل ضمن "المصاريف" العامة وتقرير Z كأي مصروف يدوي،
        /// مع الحفاظ على اسم مصروف المورد (نوع المصروف) بدلاً من استخدام رقم فاتورة الشراء كوصف.
        /// </summary>
        private async Task RecordShopExpensesAsync(PurchaseInvoice invoice, CancellationToken ct)
        {
            // Only lines flagged as shop expenses with a positive amount become Expense records. A
            // null Expenses collection or no match ends the method with nothing written.
            var shopExpenses = invoice.Expenses?
                .Where(e => e.IsShopExpense && e.Amount > 0)
                .ToList();
            if (shopExpenses == null || shopExpenses.Count == 0) return;

            // The dollar rate comes from the first configuration row, read without tracking. When
            // no row exists or its rate is zero or negative, 1500 is used, so a USD expense still
            // gets a rate.
            var settings = await _unitOfWork.Repository<AppConfiguration>().Query()
                .AsNoTracking()
                .FirstOrDefaultAsync(ct);
            decimal dollarRate = (settings != null && settings.UsdToIqdRate > 0)
                ? settings.UsdToIqdRate
                : 1500m;

            // The invoice date is stored in UTC. It is marked as UTC and converted to the business
            // time zone, so the expense falls on the shop's local day rather than the UTC day.
            var invoiceDateLocal = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(invoice.InvoiceDate, DateTimeKind.Utc),
                BusinessClock.Zone);

            // The creator falls back from user name to user id to the literal System, skipping
            // blank values at each step.
            var createdBy = !string.IsNullOrWhiteSpace(_currentUser?.UserName)
                ? _currentUser!.UserName!
                : (!string.IsNullOrWhiteSpace(_currentUser?.UserId) ? _currentUser!.UserId! : "System");

            foreach (var exp in shopExpenses)
            {
                // The description always names the invoice number and supplier. The line's own
                // description is appended only when it is non-blank and, once trimmed, differs
                // from the expense type, so a description that merely repeats the type adds
                // nothing.
                var desc = $"مصاريف فاتورة شراء {invoice.InvoiceNumber} - المورد: {invoice.SupplierName}";
                if (!string.IsNullOrWhiteSpace(exp.Description) && exp.Description.Trim() != exp.ExpenseType)
                {
                    desc += $" - {exp.Description.Trim()}";
                }

                var newExpense = new Expense(
                    exp.ExpenseType,
                    exp.Amount,
                    invoiceDateLocal,
                    desc,
                    createdBy,
                    exp.Currency,
                    dollarRate);

                // The expense is added and its accounting entry recorded, then the link is set and
                // saved once per expense, all inside the caller's transaction.
                await _unitOfWork.Repository<Expense>().AddAsync(newExpense);
                await _accountingEngine.RecordExpenseAsync(newExpense, ct);

                // Linking stores the Expense id on the invoice's expense line.
                // ReverseShopExpensesAsync later finds the expenses to undo through this id.
                exp.LinkExpense(newExpense.Id);
                await _unitOfWork.SaveChangesAsync(ct);
            }
        }

        /// <summary>
        /// يعكس (يلغي) عبر ReverseExpenseAsync قيود مصروفات المحل المرتبطة بهذه الفاتورة ثم يحذف سجلات Expense،
        /// حتى لا تبقى حركاتها المالية المؤكدة في القاعدة وعلى الكاش بعد إلغاء/تعديل الفاتورة.
        /// </summary>
        private async Task ReverseShopExpensesAsync(Guid invoiceId, CancellationToken ct)
        {
            // Collects the linked Expense ids of the invoice's expense lines. Lines never linked,
            // with a null ExpenseId, are ignored.
            var expenseIds = await _unitOfWork.Repository<PurchaseInvoiceExpense>().Query()
                .Where(e => e.PurchaseInvoiceId == invoiceId && e.ExpenseId != null)
                .Select(e => e.ExpenseId!.Value)
                .ToListAsync(ct);

            // Distinct keeps two lines that point at the same Expense from reversing it twice.
            foreach (var expenseId in expenseIds.Distinct())
            {
                var expense = await _unitOfWork.Repository<Expense>().Query()
                    .FirstOrDefaultAsync(x => x.Id == expenseId && !x.IsDeleted, ct);
                // Missing or already soft-deleted expenses are skipped rather than reversed again.
                if (expense == null) continue;

                // An expense already closed into a Z report stops the whole edit or delete. The
                // exception reaches the caller's catch, which rolls back every reversal done so
                // far.
                if (expense.IsIncludedInZReport)
                {
                    throw new InvalidOperationException(
                        "لا يمكن تعديل أو حذف هذه الفاتورة لأن مصاريفها أُغلقت في تقرير Z.");
                }

                // The record is soft-deleted and marked for update, then its ledger entry is
                // reversed. Nothing is saved here, so the caller's next SaveChangesAsync persists
                // it.
                expense.SoftDelete();
                _unitOfWork.Repository<Expense>().Update(expense);
                await _accountingEngine.ReverseExpenseAsync(expense, ct);
            }
        }

        public async Task<string> Handle(CreatePurchaseInvoiceCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Admin);

            // Paid amounts may be zero but not negative. The karat is checked only when gold is
            // actually paid, so any karat value passes with zero gold.
            if (request.PaidAmountIQD < 0 || request.PaidAmountUSD < 0 || request.PaidAmountGold < 0)
                throw new InvalidOperationException("لا يمكن أن تكون المبالغ المدفوعة سالبة.");
            if (request.PaidAmountGold > 0 && !GoldHelper.TryGetPurity(request.PaidGoldKarat, out _))
                throw new InvalidOperationException("عيار الذهب المدفوع غير صالح.");

            foreach (var it in request.Items)
            {
                // Each item needs a positive weight. Amount, labor and piece values may be zero
                // but not negative, and an empty item list passes.
                if (it.Weight <= 0 || it.Amount < 0 || it.LaborCost < 0 ||
                    it.PieceCount < 0 || it.PieceLaborCost < 0)
                    throw new InvalidOperationException("بيانات الصنف غير صحيحة يجب أن تكون قيم موجبة.");
            }

            // These checks run before any transaction opens, so invalid input fails before
            // anything is written.
            ValidateExpenses(request.Expenses);

            // Creating is refused once today's cash is closed, whatever the invoice content.
            if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, ct))
                throw new InvalidOperationException("لا يمكن تسجيل فواتير جديدة بعد إغلاق الصندوق لهذا اليوم.");

            // The core runs through the conflict-retry helper, so it may execute more than once.
            // Each failed attempt rolls back and detaches all tracked entities, so the next
            // attempt starts from the database state.
            return await ConcurrencyHelper.ExecuteWithConflictRetryAsync(() => CreateInvoiceCoreAsync(request, ct));
        }

        private async Task<string> CreateInvoiceCoreAsync(CreatePurchaseInvoiceCommand request, CancellationToken ct)
        {
            // Serializable isolation makes two concurrent creates that read the same sequence row
            // conflict instead of both taking the same next number.
            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, ct);
            try
            {
                var utcNow = DateTime.UtcNow;
                // Numbers are counted per UTC calendar day under the PUR prefix. The first invoice
                // of a day creates the sequence row, later ones reuse it, and GetNextNumber yields
                // the number.
                var dateKey = utcNow.ToString("yyyyMMdd");
                var sequence = await _unitOfWork.Repository<InvoiceSequence>().Query()
                    .FirstOrDefaultAsync(x => x.Prefix == "PUR" && x.DateKey == dateKey, ct);
                if (sequence == null)
                {
                    sequence = new InvoiceSequence("PUR", dateKey);
                    await _unitOfWork.Repository<InvoiceSequence>().AddAsync(sequence);
                }
                var invoiceNumber = sequence.GetNextNumber();

                var invoice = new PurchaseInvoice(
                    invoiceNumber,
                    request.SupplierId,
                    request.SupplierName,
                    request.InvoiceCurrency,
                    request.GoldRate,
                    request.Notes,
                    request.DealType);

                // Values such as TotalChargesIQD and TotalPureWeight are read from the invoice
                // after this, so items and expenses must be added first.
                foreach (var item in request.Items)
                {
                    invoice.AddItem(item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount, item.LaborCost, item.LaborCurrency, item.IsPerPieceLabor, item.PieceCount, item.PieceLaborCost);
                }

                if (request.Expenses != null)
                {
                    foreach (var exp in request.Expenses)
                    {
                        invoice.AddExpense(exp.ExpenseType, exp.Description, exp.Amount, exp.Currency, exp.PaidToParty, exp.PaymentMethod);
                    }
                }

                invoice.SetPaidAmounts(
                    request.PaidAmountIQD,
                    request.PaidAmountUSD,
                    request.PaidAmountGold);

                // القيمة الافتراضية (null): تُعتبر الأجرة مدفوعة بالكامل.
                invoice.SetLaborPayment(request.LaborPaidIQD ?? invoice.TotalChargesIQD, request.LaborPaidUSD ?? invoice.TotalChargesUSD);
                // A manual offset from the request wins. Otherwise the offset is worked out from
                // the supplier's gold balance and the gold paid now; no stored value is passed,
                // since this is a new invoice.
                invoice.SetGoldOffset(request.ManualOffsetPure ?? await GoldOffsetPureAsync(invoice, null, request.PaidAmountGold, request.PaidGoldKarat, ct));

                await _unitOfWork.Repository<PurchaseInvoice>().AddAsync(invoice);

                // The ledger posting receives the raw paid amounts from the request and the purity
                // looked up for the paid karat.
                await _accountingEngine.RecordPurchaseInvoiceAsync(
                    invoice, 
                    request.PaidAmountIQD,
                    request.PaidAmountUSD,
                    request.PaidAmountGold, 
                    request.PaidGoldKarat, 
                    GoldHelper.GetPurity(request.PaidGoldKarat),
                    ct);

                // This save persists the invoice and its entries before the shop expenses are
                // created. All of it sits in one transaction, so a later failure rolls both back.
                await _unitOfWork.SaveChangesAsync(ct);

                // إنشاء المصاريف العادية كمصاريف حقيقية تنزل من الصندوق
                await RecordShopExpensesAsync(invoice, ct);
                await _unitOfWork.SaveChangesAsync(ct);

                // Only the commit makes the invoice, its ledger entries and its expenses visible
                // together. The caller receives the generated invoice number.
                await _unitOfWork.CommitTransactionAsync(ct);
                return invoice.InvoiceNumber;
            }
            catch
            {
                // Any failure rolls back and rethrows the original exception unchanged, so the
                // retry helper sees the real error.
                await RollbackQuietlyAsync(ct);
                throw;
            }
        }

        /// <summary>
        /// المقاصة في الشراء النقدي: الذهب الخالص الذي يغطيه ما على المورد لنا من الذهب (حساب 2100)
        /// مع الذهب المدفوع عيناً، فلا يُدفع ثمنه؛ بحد أقصى الوزن الخالص للفاتورة. صفر لصفقة الحساب الذهبي.
        /// في التعديل تُؤخذ قيمة الفاتورة المحفوظة.
        /// </summary>
        private async Task<decimal> GoldOffsetPureAsync(PurchaseInvoice invoice, decimal? storedOffset, decimal paidGold, int paidGoldKarat, CancellationToken ct)
        {
            // Only a deal type of exactly Cash gets an offset. Any other value, including null,
            // yields zero.
            if (invoice.DealType != "Cash") return 0m;
            // On edit the stored offset is reused, capped at the new pure weight. Example: a
            // stored offset of 8 with a new pure weight of 5 gives 5.
            if (storedOffset.HasValue) return Math.Min(invoice.TotalPureWeight, storedOffset.Value);

            // The supplier's balance is credit minus debit in pure gold, as the supplier list
            // shows it; a negative balance is gold the supplier owes the shop.
            var balancePure = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => x.Account.AccountCode == AccountCodes.AccountsPayable && x.EntityId == invoice.SupplierId)
                .SumAsync(x => (x.CreditGold * x.Purity) / 1000m - (x.DebitGold * x.Purity) / 1000m, ct);
            // Paid gold is converted to its 24k equivalent using the karat's purity. With no gold
            // paid, the karat is not looked up.
            var paidPure = paidGold > 0 ? GoldHelper.To24kEquivalent(paidGold, GoldHelper.GetPurity(paidGoldKarat)) : 0m;

            // Example with no gold paid: a supplier balance of -4 pure means the supplier owes 4,
            // giving 4, and a pure weight of 3 caps it at 3. A positive balance adds nothing. The
            // sum is rounded to three decimals before the cap.
            return Math.Min(invoice.TotalPureWeight, Math.Round(Math.Max(0m, -balancePure) + paidPure, 3));
        }

        private async Task RollbackQuietlyAsync(CancellationToken ct)
        {
            // Rollback errors are swallowed so that the caller rethrows its original exception.
            // DetachAll then clears the change tracker, so a retry or later request does not reuse
            // half-applied entities.
            try { await _unitOfWork.RollbackTransactionAsync(ct); }
            catch { /* التراجع اختياري؛ التنظيف أدناه يحدث دائماً */ }
            _unitOfWork.DetachAll();
        }

        public async Task<List<PurchaseInvoiceDto>> Handle(GetPurchaseInvoicesQuery request, CancellationToken ct)
        {
            // The query reads without tracking. Each filter applies only when given, and the date
            // bounds are inclusive and compared against the stored UTC invoice date.
            var query = _unitOfWork.Repository<PurchaseInvoice>().Query().AsNoTracking();

            if (request.StartDate.HasValue)
                query = query.Where(x => x.InvoiceDate >= request.StartDate.Value);
            if (request.EndDate.HasValue)
                query = query.Where(x => x.InvoiceDate <= request.EndDate.Value);
            if (request.SupplierId.HasValue)
                query = query.Where(x => x.SupplierId == request.SupplierId.Value);

            // List rows carry no items, null expenses and a fixed karat of 21. The pure weight is
            // summed in the query, with items of non-positive purity counted at 875, and a null
            // deal type is shown as GoldAccount.
            return await query
                .OrderByDescending(x => x.InvoiceDate)
                .Select(x => new PurchaseInvoiceDto(
                    x.Id, x.InvoiceNumber, x.InvoiceDate, x.SupplierName, x.InvoiceCurrency,
                    x.TotalWeight, x.TotalAmount, x.PaidAmountIQD, x.PaidAmountUSD, x.PaidAmountGold,
                    x.Notes,
                    new List<PurchaseInvoiceItemDto>(),
                    x.GoldRate,
                    x.DealType ?? "GoldAccount",
                    x.Items.Sum(i => i.Weight * (i.Purity > 0 ? i.Purity : 875m) / 1000m),
                    null,
                    21))
                .ToListAsync(ct);
        }

        /// <summary>
        /// يجلب أسطر فواتير الشراء التي لم تُحوَّل بعد، مع الوزن المتبقي لكل سطر،
        /// مرتبةً من الأحدث إلى الأقدم.
        /// </summary>
        public async Task<List<UnconvertedPurchaseItemDto>> Handle(GetUnconvertedPurchasesQuery request, CancellationToken ct)
        {
            // Invoices with an empty supplier Guid are excluded. Only invoices with at least one
            // unconverted item load, newest first, and all their items are included.
            var invoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                .Include(x => x.Items)
                .AsNoTracking()
                .Where(x => x.SupplierId != Guid.Empty &&
                    x.Items.Any(i => !i.IsConverted))
                .OrderByDescending(x => x.InvoiceDate)
                .ToListAsync(ct);

            var result = new List<UnconvertedPurchaseItemDto>();
            foreach (var invoice in invoices)
            {
                // Converted items are dropped again per invoice, so each result row is one
                // unconverted line with its full weight and its remaining weight.
                foreach (var item in invoice.Items.Where(i => !i.IsConverted))
                {
                    result.Add(new UnconvertedPurchaseItemDto(
                        item.Id, invoice.Id, invoice.SupplierName, invoice.InvoiceNumber,
                        invoice.InvoiceDate, item.ItemType, item.Karat, item.Purity,
                        item.Weight, item.RemainingWeight));
                }
            }

            return result;
        }

        public async Task<PurchaseInvoiceDto?> Handle(GetPurchaseInvoiceByIdQuery request, CancellationToken ct)
        {
            // Loads items and expenses in one untracked query and returns null when no invoice has
            // this id.
            var invoice = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                .Include(x => x.Items)
                .Include(x => x.Expenses)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == request.Id, ct);

            if (invoice == null) return null;

            // Item rows carry no ids, while expense rows keep theirs.
            var itemDtos = invoice.Items.Select(item => new PurchaseInvoiceItemDto(
                item.ItemType,
                item.Karat,
                item.Purity,
                item.Weight,
                item.Amount,
                item.LaborCost,
                item.LaborCurrency,
                item.IsPerPieceLabor,
                item.PieceCount,
                item.PieceLaborCost)).ToList();

            // Expenses map to null rather than an empty list when the collection is null.
            var expenseDtos = invoice.Expenses?.Select(exp => new PurchaseExpenseDto(
                exp.Id,
                exp.ExpenseType,
                exp.Description,
                exp.Amount,
                exp.Currency,
                exp.PaidToParty,
                exp.PaymentMethod)).ToList();

            // مقدار الذهب المدفوع وقت الشراء: من قيود الفاتورة الأصلية،
            // دون تنزيلات الذهب اللاحقة على نفس الفاتورة.
            var (paidGoldKarat, purchaseTimePaidGold) = await GetPaidGoldPaymentAsync(invoice.InvoiceNumber, ct);

            // Besides the stored totals, the DTO carries the karat and amount of gold paid at
            // purchase time, plus the stored labor payments and gold offset.
            return new PurchaseInvoiceDto(
                invoice.Id,
                invoice.InvoiceNumber,
                invoice.InvoiceDate,
                invoice.SupplierName,
                invoice.InvoiceCurrency,
                invoice.TotalWeight,
                invoice.TotalAmount,
                invoice.PaidAmountIQD,
                invoice.PaidAmountUSD,
                invoice.PaidAmountGold,
                invoice.Notes,
                itemDtos,
                invoice.GoldRate,
                invoice.DealType ?? "GoldAccount",
                invoice.TotalPureWeight,
                expenseDtos,
                paidGoldKarat) { PurchaseTimePaidGold = purchaseTimePaidGold,
                    LaborPaidIQD = invoice.LaborPaidIQD,
                    LaborPaidUSD = invoice.LaborPaidUSD,
                    GoldOffsetPure = invoice.GoldOffsetPure };
        }

        public async Task<PurchaseInvoiceDto?> Handle(GetPurchaseInvoiceByNumberQuery request, CancellationToken ct)
        {
            // Only an invoice not flagged deleted matches. After an edit, the old number resolves
            // to null while the new number finds the replacement.
            var invoice = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                .Include(x => x.Items)
                .Include(x => x.Expenses)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.InvoiceNumber == request.InvoiceNumber && !x.IsDeleted, ct);

            if (invoice == null) return null;

            var itemDtos = invoice.Items.Select(item => new PurchaseInvoiceItemDto(
                item.ItemType,
                item.Karat,
                item.Purity,
                item.Weight,
                item.Amount,
                item.LaborCost,
                item.LaborCurrency,
                item.IsPerPieceLabor,
                item.PieceCount,
                item.PieceLaborCost)).ToList();

            var expenseDtos = invoice.Expenses?.Select(exp => new PurchaseExpenseDto(
                exp.Id,
                exp.ExpenseType,
                exp.Description,
                exp.Amount,
                exp.Currency,
                exp.PaidToParty,
                exp.PaymentMethod)).ToList();

            // مقدار الذهب المدفوع وقت الشراء: من قيود الفاتورة الأصلية،
            // دون تنزيلات الذهب اللاحقة على نفس الفاتورة.
            var (paidGoldKarat, purchaseTimePaidGold) = await GetPaidGoldPaymentAsync(invoice.InvoiceNumber, ct);

            return new PurchaseInvoiceDto(
                invoice.Id,
                invoice.InvoiceNumber,
                invoice.InvoiceDate,
                invoice.SupplierName,
                invoice.InvoiceCurrency,
                invoice.TotalWeight,
                invoice.TotalAmount,
                invoice.PaidAmountIQD,
                invoice.PaidAmountUSD,
                invoice.PaidAmountGold,
                invoice.Notes,
                itemDtos,
                invoice.GoldRate,
                invoice.DealType ?? "GoldAccount",
                invoice.TotalPureWeight,
                expenseDtos,
                paidGoldKarat) { PurchaseTimePaidGold = purchaseTimePaidGold,
                    LaborPaidIQD = invoice.LaborPaidIQD,
                    LaborPaidUSD = invoice.LaborPaidUSD,
                    GoldOffsetPure = invoice.GoldOffsetPure };
        }

        /// <summary>
        /// يجمع مقدار الذهب المدفوع لفاتورة الشراء من قيود دفتر اليومية الأصلية (حساب 2100)،
        /// مع استبعاد تنزيلات الذهب اللاحقة على نفس الفاتورة.
        /// تنزيل الذهب على الفاتورة يُرحَّل في قيد يحمل وصفاً «تنزيل ذهب مشتريات للمورد: ...»،
        /// بينما دفعة الشراء الأصلية لا تحمل هذا الوصف.
        /// </summary>
        private async Task<(int Karat, decimal Amount)> GetPaidGoldPaymentAsync(string invoiceNumber, CancellationToken ct)
        {
            // The payable account id is looked up first. If no account has that code, the id is
            // Guid.Empty and the leg query below filters on that.
            var payableId = await _unitOfWork.Repository<ChartOfAccount>().Query()
                .Where(x => x.AccountCode == AccountCodes.AccountsPayable)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(ct);

            // Legs counted are gold debits to the payable account, in Purchases entries that
            // reference this invoice number.
            var legs = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => x.JournalEntry.ReferenceNumber == invoiceNumber
                            && x.JournalEntry.Source == "Purchases"
                            && x.AccountId == payableId
                            && x.DebitGold > 0
                            && !x.Description.StartsWith("تنزيل ذهب مشتريات للمورد:"))
                .Select(x => new { x.Karat, x.DebitGold })
                .ToListAsync(ct);

            // The karat comes from the first matching leg, or 21 when there is none. The amount
            // sums every leg regardless of karat; for example, legs of 5 and 3 give 8.
            var karat = legs.FirstOrDefault()?.Karat ?? 21;
            var amount = legs.Sum(x => x.DebitGold);
            return (karat, amount);
        }

        public async Task<string> Handle(UpdatePurchaseInvoiceCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Admin);

            // Validation mirrors the create handler. The closure check below is about today; the
            // original invoice's day is checked later, inside the transaction.
            if (request.PaidAmountIQD < 0 || request.PaidAmountUSD < 0 || request.PaidAmountGold < 0)
                throw new InvalidOperationException("لا يمكن أن تكون المبالغ المدفوعة سالبة.");
            if (request.PaidAmountGold > 0 && !GoldHelper.TryGetPurity(request.PaidGoldKarat, out _))
                throw new InvalidOperationException("عيار الذهب المدفوع غير صالح.");

            foreach (var it in request.Items)
            {
                if (it.Weight <= 0 || it.Amount < 0 || it.LaborCost < 0 ||
                    it.PieceCount < 0 || it.PieceLaborCost < 0)
                    throw new InvalidOperationException("بيانات الصنف غير صحيحة يجب أن تكون قيم موجبة.");
            }

            ValidateExpenses(request.Expenses);

            if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, ct))
                throw new InvalidOperationException("لا يمكن تسجيل فواتير جديدة بعد إغلاق الصندوق لهذا اليوم.");

            // Runs through the same retry helper as create, so the core must tolerate being rerun
            // after a rollback.
            return await ConcurrencyHelper.ExecuteWithConflictRetryAsync(() => UpdateInvoiceCoreAsync(request, ct));
        }

        private async Task<string> UpdateInvoiceCoreAsync(UpdatePurchaseInvoiceCommand request, CancellationToken ct)
        {
            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, ct);
            try
            {
                // The old invoice is loaded tracked, with its items, because both are soft-deleted
                // and saved below.
                var oldInvoice = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                    .Include(x => x.Items)
                    .FirstOrDefaultAsync(x => x.Id == request.Id, ct);
                if (oldInvoice == null)
                    throw new InvalidOperationException("الفاتورة غير موجودة.");
                // The conversion guard throws for an invoice whose items have been converted,
                // which stops the edit.
                PurchaseConversionGuard.EnsureNotConverted(oldInvoice, "تعديل");

                var originalInvoiceDate = oldInvoice.InvoiceDate;
                // Both today and the invoice's original local business day must still be open.
                var originalDateLocal = BusinessClock.DateOfUtc(originalInvoiceDate);
                if (await DailyClosureGuard.IsDayClosedAsync(_unitOfWork, originalDateLocal, ct))
                    throw new InvalidOperationException("لا يمكن تعديل فاتورة تعود ليوم تم إغلاق الصندوق فيه.");

                // لا يُسمح بتغيير المورد لفاتورة حصل عليها تسديد ذهب لاحق.
                var (_, purchaseTimePaidGold) = await GetPaidGoldPaymentAsync(oldInvoice.InvoiceNumber, ct);
                var storedPaidGold = oldInvoice.PaidAmountGold;
                // Gold settled after the purchase is the amount by which the stored total exceeds
                // the purchase-time legs, never below zero. Example: stored 12 and purchase-time
                // 10 give 2, which blocks a supplier change and is carried into the new invoice.
                var laterPaidGoldAmount = Math.Max(0m, storedPaidGold - purchaseTimePaidGold);
                if (laterPaidGoldAmount > 0 && oldInvoice.SupplierId != request.SupplierId)
                {
                    throw new InvalidOperationException("لا يمكن تغيير مورد فاتورة لها تسديدات ذهب لاحقة. راجع تسديدات المورد أولاً.");
                }

                // Every Purchases entry referencing the old number is reversed with an edit note.
                // The entries are reversed, not deleted, so the ledger keeps both sides.
                var oldJournalIds = await _unitOfWork.Repository<JournalEntry>().Query()
                    .Where(x => x.ReferenceNumber == oldInvoice.InvoiceNumber && x.Source == "Purchases")
                    .Select(x => x.Id)
                    .ToListAsync(ct);

                foreach (var journalId in oldJournalIds)
                {
                    await _accountingEngine.ReverseJournalEntryAsync(
                        journalId,
                        $"تعديل فاتورة المشتريات {oldInvoice.InvoiceNumber}",
                        ct);
                }

                // Shop expenses are reversed after the journal entries. A Z-reported expense
                // aborts the edit here and rolls back the reversals above.
                await ReverseShopExpensesAsync(oldInvoice.Id, ct);

                // Items and invoice are soft-deleted and saved before the replacement is built in
                // the same transaction.
                foreach (var oldItem in oldInvoice.Items)
                {
                    oldItem.SoftDelete();
                }
                oldInvoice.SoftDelete();
                _unitOfWork.Repository<PurchaseInvoice>().Update(oldInvoice);
                await _unitOfWork.SaveChangesAsync(ct);

                // The replacement gets a new number from today's UTC sequence, not the old number.
                var utcNow = DateTime.UtcNow;
                var dateKey = utcNow.ToString("yyyyMMdd");
                var sequence = await _unitOfWork.Repository<InvoiceSequence>().Query()
                    .FirstOrDefaultAsync(x => x.Prefix == "PUR" && x.DateKey == dateKey, ct);
                if (sequence == null)
                {
                    sequence = new InvoiceSequence("PUR", dateKey);
                    await _unitOfWork.Repository<InvoiceSequence>().AddAsync(sequence);
                }
                var invoiceNumber = sequence.GetNextNumber();

                var invoice = new PurchaseInvoice(
                    invoiceNumber,
                    request.SupplierId,
                    request.SupplierName,
                    request.InvoiceCurrency,
                    request.GoldRate,
                    request.Notes,
                    request.DealType);

                foreach (var item in request.Items)
                {
                    invoice.AddItem(item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount, item.LaborCost, item.LaborCurrency, item.IsPerPieceLabor, item.PieceCount, item.PieceLaborCost);
                }

                if (request.Expenses != null)
                {
                    foreach (var exp in request.Expenses)
                    {
                        invoice.AddExpense(exp.ExpenseType, exp.Description, exp.Amount, exp.Currency, exp.PaidToParty, exp.PaymentMethod);
                    }
                }

                // The original date is kept, so the replacement stays on the day whose closure was
                // checked above.
                invoice.PreserveInvoiceDate(originalInvoiceDate);

                // The stored gold paid adds the later settlements back, so the edit does not drop
                // them from the invoice.
                invoice.SetPaidAmounts(
                    request.PaidAmountIQD,
                    request.PaidAmountUSD,
                    request.PaidAmountGold + laterPaidGoldAmount);

                invoice.SetLaborPayment(request.LaborPaidIQD ?? invoice.TotalChargesIQD, request.LaborPaidUSD ?? invoice.TotalChargesUSD);
                // An edit keeps the offset stored on the invoice, as the purchase screen shows it
                // while editing. An invoice from before the offset existed has it worked out from
                // the supplier's balance, which no longer holds the entries reversed above.
                invoice.SetGoldOffset(request.ManualOffsetPure ?? await GoldOffsetPureAsync(invoice, oldInvoice.GoldOffsetPure, request.PaidAmountGold, request.PaidGoldKarat, ct));

                await _unitOfWork.Repository<PurchaseInvoice>().AddAsync(invoice);

                // The ledger posting uses only the gold paid in this request. The later
                // settlements added to the stored total above are not passed to it.
                await _accountingEngine.RecordPurchaseInvoiceAsync(
                    invoice, 
                    request.PaidAmountIQD,
                    request.PaidAmountUSD,
                    request.PaidAmountGold, 
                    request.PaidGoldKarat, 
                    GoldHelper.GetPurity(request.PaidGoldKarat),
                    ct);

                await _unitOfWork.SaveChangesAsync(ct);

                // إنشاء المصاريف العادية كمصاريف حقيقية تنزل من الصندوق
                await RecordShopExpensesAsync(invoice, ct);
                await _unitOfWork.SaveChangesAsync(ct);

                // Returns the replacement's number, which differs from the number of the invoice
                // that was edited.
                await _unitOfWork.CommitTransactionAsync(ct);
                return invoice.InvoiceNumber;
            }
            catch
            {
                await RollbackQuietlyAsync(ct);
                throw;
            }
        }

        /// <summary>
        /// Delete runs without the retry wrapper and without today's closure check. It checks only
        /// the invoice's own day.
        /// </summary>
        public async Task<Unit> Handle(DeletePurchaseInvoiceCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Admin);
            await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, ct);
            try
            {
                var invoice = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                    .Include(x => x.Items)
                    .FirstOrDefaultAsync(x => x.Id == request.Id, ct);

                if (invoice == null)
                    throw new InvalidOperationException("فاتورة الشراء غير موجودة أو تم حذفها مسبقاً.");
                // A soft-deleted invoice is found by id but refused with its own message, distinct
                // from a missing id.
                if (invoice.IsDeleted)
                    throw new InvalidOperationException("فاتورة الشراء محذوفة بالفعل.");
                PurchaseConversionGuard.EnsureNotConverted(invoice, "حذف");

                var invoiceDate = BusinessClock.DateOfUtc(invoice.InvoiceDate);
                if (await DailyClosureGuard.IsDayClosedAsync(_unitOfWork, invoiceDate, ct))
                    throw new InvalidOperationException("لا يمكن حذف فاتورة تعود ليوم تم إغلاق الصندوق فيه.");

                // Reversal mirrors the edit path. Each Purchases entry for the number is reversed
                // with a cancellation note, then the shop expenses are reversed, which may throw
                // for a Z-reported expense.
                var journalIds = await _unitOfWork.Repository<JournalEntry>().Query()
                    .Where(x => x.ReferenceNumber == invoice.InvoiceNumber && x.Source == "Purchases")
                    .Select(x => x.Id)
                    .ToListAsync(ct);
                foreach (var journalId in journalIds)
                {
                    await _accountingEngine.ReverseJournalEntryAsync(
                        journalId,
                        $"إلغاء فاتورة المشتريات {invoice.InvoiceNumber}",
                        ct);
                }

                await ReverseShopExpensesAsync(invoice.Id, ct);

                foreach (var item in invoice.Items)
                {
                    item.SoftDelete();
                }

                // Soft deletion keeps the rows. The invoice is marked for update, then everything
                // is saved and committed together.
                invoice.SoftDelete();

                _unitOfWork.Repository<PurchaseInvoice>().Update(invoice);
                await _unitOfWork.SaveChangesAsync(ct);
                await _unitOfWork.CommitTransactionAsync(ct);
                return Unit.Value;
            }
            catch
            {
                // Any failure, including a Z-reported expense, rolls back every reversal and
                // rethrows.
                await RollbackQuietlyAsync(ct);
                throw;
            }
        }
    }
}
