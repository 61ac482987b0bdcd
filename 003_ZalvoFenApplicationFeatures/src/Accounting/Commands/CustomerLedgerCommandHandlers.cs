/*
 * Handles four customer-ledger commands: adding a customer with an optional opening balance,
 * saving notes, posting a single payment, charge or discount, and settling a debt with any mix of
 * IQD cash, USD cash and scrap gold. Each posting path validates its input first, then opens a
 * unit-of-work transaction and looks up chart-of-accounts rows by fixed account codes. It then
 * builds balanced OpeningBalanceItem lines, records them through the accounting engine, and saves
 * before committing. Any exception rolls the transaction back and rethrows. Payments and
 * settlements pass the new entry's id to the engine's customer-payment allocation, so the entry
 * must be recorded before that call.
 */
using System.Data;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// One instance serves all four MediatR requests, and every transaction, save and rollback in them
/// goes through the shared _unitOfWork.
/// </summary>
public class CustomerLedgerCommandHandlers :
    IRequestHandler<AddCustomerWithOpeningBalanceCommand, CustomerLedgerCommandResult>,
    IRequestHandler<UpdateCustomerNotesCommand, CustomerLedgerCommandResult>,
    IRequestHandler<ProcessCustomerTransactionCommand, CustomerLedgerCommandResult>,
    IRequestHandler<SettleCustomerDebtCommand, CustomerLedgerCommandResult>
{
    /// <summary>
    /// These codes are matched against ChartOfAccount.AccountCode by FindAccountAsync. A missing
    /// row makes the transaction and settlement handlers roll back with a chart-of-accounts
    /// message, while the add-customer handler just skips its opening entry.
    /// </summary>
    private const string ReceivablesAccount   = "1200";
    private const string CashAccount          = "1100";
    private const string GoldInventoryAccount = "1300";
    private const string ClearingAccount      = "1402";
    private const string DiscountAccount      = "5400";
    private const string OtherRevenueAccount  = "4300";
    private const string OpeningEquityAccount = "3101";

    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ICurrentUserService _currentUser;

    public CustomerLedgerCommandHandlers(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, ICurrentUserService currentUser)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _currentUser = currentUser;
    }

    public async Task<CustomerLedgerCommandResult> Handle(AddCustomerWithOpeningBalanceCommand request, CancellationToken ct)
    {
        // Name and phone are both required, and this returns before any transaction is opened, so
        // nothing is written.
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Phone))
            return new CustomerLedgerCommandResult(false, "يرجى إدخال اسم العميل ورقم الهاتف.");

        // رصيد افتتاحي غير صفري في يوم مغلق → يدخل أرصدة الميزانية ويُعدّل لاحقاً.
        if (request.OpeningBalanceIQD != 0m)
            await DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);
        // The transaction begins after the closure check, which applies only to a non-zero opening
        // balance, so a customer with a zero balance can still be added on a closed day.
        await _unitOfWork.BeginNonInventoryTransactionAsync(ct);
        try
        {
            // The fourth argument is the credit limit (the default one, as the POS customer dialog
            // gives); the opening balance is posted as an entry below.
            var customer = new CustomerLedger(
                request.Name, request.Phone, request.Address,
                5000000m, "IQD", 0m, 0m, true, 0m, request.Notes);
            await _unitOfWork.Repository<CustomerLedger>().AddAsync(customer);
            // The customer is saved first so the row exists in the transaction before journal
            // lines reference customer.Id as their EntityId.
            await _unitOfWork.SaveChangesAsync(ct);

            if (request.OpeningBalanceIQD != 0m)
            {
                var receivable      = await FindAccountAsync(ReceivablesAccount, ct);
                var openingEquity   = await FindAccountAsync(OpeningEquityAccount, ct);
                // If either account is missing, no opening entry is posted, but the customer is
                // still committed and the result still reports success.
                if (receivable != null && openingEquity != null)
                {
                    // The sign picks the side. +250,000 posts Dr Receivables 250,000 / Cr Opening
                    // Equity 250,000. -250,000 gives abs 250,000 and posts Cr Receivables / Dr
                    // Opening Equity.
                    var abs = Math.Abs(request.OpeningBalanceIQD);
                    var isDebtor = request.OpeningBalanceIQD > 0m;
                    var lines = new List<OpeningBalanceItem>
                    {
                        new()
                        {
                            AccountId = receivable.Id,
                            DebitIQD  = isDebtor ? abs : 0m,
                            CreditIQD = isDebtor ? 0m : abs,
                            EntityId  = customer.Id,
                        },
                        new()
                        {
                            AccountId = openingEquity.Id,
                            DebitIQD  = isDebtor ? 0m : abs,
                            CreditIQD = isDebtor ? abs : 0m,
                            EntityId  = customer.Id,
                        },
                    };
                    // The reference is OB-yyyyMMdd- plus the first four characters of a new Guid's
                    // string. The date part uses local time, while the entry date passed is UTC.
                    await _accountingEngine.RecordCustomJournalEntryAsync(
                        DateTime.UtcNow,
                        $"OB-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString()[..4]}",
                        "Manual",
                        "رصيد افتتاحي عميل",
                        lines,
                        ct);
                    await _unitOfWork.SaveChangesAsync(ct);
                }
            }

            await _unitOfWork.CommitTransactionAsync(ct);
            return new CustomerLedgerCommandResult(true, "تم إضافة العميل بنجاح.", customer.Id);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Delegates to CustomerNotes.SaveAsync and maps a false result to the not-found message; no
    /// transaction or closure check is used here.
    /// </summary>
    public async Task<CustomerLedgerCommandResult> Handle(UpdateCustomerNotesCommand request, CancellationToken ct)
    {
        return await CustomerNotes.SaveAsync(_unitOfWork, request.CustomerId, request.Notes, ct)
            ? new CustomerLedgerCommandResult(true, "تم حفظ الملاحظة.", request.CustomerId)
            : new CustomerLedgerCommandResult(false, "العميل غير موجود.");
    }

    public async Task<CustomerLedgerCommandResult> Handle(ProcessCustomerTransactionCommand request, CancellationToken ct)
    {
        // The order is closure check, admin gate for Discount and Charge, amount check, then type
        // check, all before the transaction. So a non-admin gets the permission message even for a
        // zero amount.
        await DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        // Permission Check: High-impact transactions (Discount and Charge) are restricted to Admin users
        if (request.TransactionType == "Discount" || request.TransactionType == "Charge")
        {
            if (!_currentUser.IsAdmin)
            {
                return new CustomerLedgerCommandResult(false, "عذراً، هذه العملية (خصم أو إضافة رصيد) تتطلب صلاحيات مدير النظام (Admin).");
            }
        }

        if (request.Amount <= 0m)
            return new CustomerLedgerCommandResult(false, "يرجى إدخال مبلغ صحيح أكبر من الصفر.");

        // The type is validated here, which lets the switch below use its default arm for
        // Discount.
        if (request.TransactionType != "Payment" && request.TransactionType != "Charge" && request.TransactionType != "Discount")
            return new CustomerLedgerCommandResult(false, "نوع الحركة غير معروف.");

        // Serializable isolation keeps the customer read, the journal posting and the payment
        // allocation in one unit.
        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var customer = await _unitOfWork.Repository<CustomerLedger>().GetByIdAsync(request.CustomerId);
            if (customer == null)
            {
                // Early returns roll back explicitly because the catch block only runs when an
                // exception is thrown.
                await _unitOfWork.RollbackTransactionAsync(ct);
                return new CustomerLedgerCommandResult(false, "العميل غير موجود.");
            }

            var receivable = await FindAccountAsync(ReceivablesAccount, ct);
            var cash       = await FindAccountAsync(CashAccount, ct);
            var discount   = await FindAccountAsync(DiscountAccount, ct);
            var other      = await FindAccountAsync(OtherRevenueAccount, ct);

            // All four accounts must exist, even though each transaction type uses only two of
            // them.
            if (receivable == null || cash == null || discount == null || other == null)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return new CustomerLedgerCommandResult(false, "لا يمكن تنفيذ العملية: هناك خطأ في شجرة الحسابات (حسابات غير موجودة).");
            }

            decimal amount = request.Amount;
            // Each type yields two equal IQD lines, and only the receivable line carries EntityId
            // so the movement is tied to the customer. For example, a Payment of 100,000 gives Dr
            // Cash 100,000 / Cr Receivables 100,000.
            var journalLines = request.TransactionType switch
            {
                // Payment (Credit CustomerLedger: reduces receivable, Debit Cash: increases cash)
                "Payment" => new List<OpeningBalanceItem>
                {
                    new() { AccountId = cash.Id, DebitIQD  = amount                  },
                    new() { AccountId = receivable.Id, CreditIQD = amount, EntityId = customer.Id },
                },
                // Charge (Debit CustomerLedger: increases receivable, Credit OtherRevenue: increases revenue)
                "Charge" => new List<OpeningBalanceItem>
                {
                    new() { AccountId = receivable.Id, DebitIQD = amount, EntityId = customer.Id },
                    new() { AccountId = other.Id, CreditIQD  = amount                  },
                },
                // Discount (Debit Discount: increases expense, Credit CustomerLedger: reduces receivable)
                _ => new List<OpeningBalanceItem>
                {
                    new() { AccountId = discount.Id,   DebitIQD   = amount                  },
                    new() { AccountId = receivable.Id, CreditIQD  = amount, EntityId = customer.Id },
                }
            };

            // A null Reference or Notes becomes an empty string. The returned id links the
            // allocation below to this entry.
            var entryId = await _accountingEngine.RecordCustomJournalEntryAsync(
                DateTime.UtcNow, request.Reference ?? string.Empty, "Customer", request.Notes ?? string.Empty, journalLines, ct);

            // Allocate the payment into the customer's invoices.
            if (request.TransactionType == "Payment")
            {
                // Only payments are spread across the customer's invoices; charges and discounts
                // change the balance without any allocation.
                await _accountingEngine.AllocateCustomerPaymentAsync(
                    customer.Id, entryId, request.Reference ?? string.Empty, amount, ct);
            }

            // A single SaveChanges persists both the entry and the allocation before commit.
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return new CustomerLedgerCommandResult(true, "تم تسجيل الحركة بنجاح.", customer.Id);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<CustomerLedgerCommandResult> Handle(SettleCustomerDebtCommand request, CancellationToken ct)
    {
        // Validation runs in this order: closure, non-negative inputs, at least one non-zero leg,
        // karat and price when scrap is given, then the rate. Each failure returns before a
        // transaction begins.
        await DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        // Any currency value other than exactly "USD" is treated as an IQD debt.
        var debtCurrency = request.DebtCurrency == "USD" ? "USD" : "IQD";
        var cashIQD      = request.CashIQD;
        var cashUSD      = request.CashUSD;
        var scrapWeight  = request.ScrapWeight;
        var rate         = request.ExchangeRate;

        if (cashIQD < 0m || cashUSD < 0m || scrapWeight < 0m)
            return new CustomerLedgerCommandResult(false, "لا يمكن إدخال مبالغ أو أوزان سالبة.");

        if (cashIQD == 0m && cashUSD == 0m && scrapWeight == 0m)
            return new CustomerLedgerCommandResult(false, "يرجى إدخال مبلغ أو وزن ذهب كسر للتسديد.");

        if (scrapWeight > 0m &&
            (!SupportedKarats.Contains(request.ScrapKarat) || request.ScrapPricePerGram <= 0m))
            return new CustomerLedgerCommandResult(false, "يرجى إدخال عيار صحيح وسعر غرام أكبر من الصفر للذهب الكسر.");

        // Rate needed whenever a payment leg uses the receivable's other currency.
        var needsRate = debtCurrency == "IQD" ? cashUSD > 0m : cashIQD > 0m || scrapWeight > 0m;
        // For an IQD debt, only USD cash needs the rate. For a USD debt, any IQD cash or scrap
        // needs it, because the || binds inside the else branch of the conditional. A USD-only
        // payment of a USD debt may therefore arrive with a rate of 0.
        if (needsRate && rate <= 0m)
            return new CustomerLedgerCommandResult(false, "يرجى إدخال سعر صرف الدولار (أكبر من الصفر).");

        await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var customer = await _unitOfWork.Repository<CustomerLedger>().GetByIdAsync(request.CustomerId);
            if (customer == null)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return new CustomerLedgerCommandResult(false, "العميل غير موجود.");
            }

            var receivable      = await FindAccountAsync(ReceivablesAccount, ct);
            var cash            = await FindAccountAsync(CashAccount, ct);
            var scrapGold       = await FindAccountAsync(AccountCodes.ScrapGoldInventory, ct);
            var clearingAccount = await FindAccountAsync(ClearingAccount, ct);

            if (receivable == null || cash == null || scrapGold == null || clearingAccount == null)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return new CustomerLedgerCommandResult(false, "لا يمكن تنفيذ العملية: هناك خطأ في شجرة الحسابات (حسابات غير موجودة).");
            }

            // refNo is CST-yyyyMMdd- plus four uppercase hex characters. It serves as the entry
            // reference, the allocation reference and the prefix of the scrap vault note.
            var refNo = $"CST-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}";
            var karat = request.ScrapKarat;
            // Purity comes from GoldHelper for the requested karat; 875 is used only when no scrap
            // lines are written.
            var purity = scrapWeight > 0m ? GoldHelper.GetPurity(karat) : 875m;
            // Scrap converted to cash at the scrap price → IQD settlement value.
            var scrapIQD = scrapWeight > 0m ? Math.Round(scrapWeight * request.ScrapPricePerGram, 2) : 0m;

            // Cash legs debit the cash account in their own currency. Scrap debits gold to scrap
            // inventory against a clearing gold credit, then books its IQD value as a clearing
            // debit, so the clearing account bridges gold to money.
            var lines = new List<OpeningBalanceItem>();
            if (cashIQD > 0m) lines.Add(new OpeningBalanceItem { AccountId = cash.Id, DebitIQD  = cashIQD });
            if (cashUSD > 0m) lines.Add(new OpeningBalanceItem { AccountId = cash.Id, DebitUSD = cashUSD });
            if (scrapWeight > 0m)
            {
                lines.Add(new OpeningBalanceItem { AccountId = scrapGold.Id, DebitGold  = scrapWeight, Karat = karat, Purity = purity });
                lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, CreditGold = scrapWeight, Karat = karat, Purity = purity });
                // Carry the scrap's IQD value through the clearing account.
                lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, DebitIQD = scrapIQD });
            }

            decimal settledIQD = 0m, settledUSD = 0m;
            // Example IQD debt: 100,000 IQD cash, 50 USD at 1,480 and 2 g of scrap at 90,000 per
            // gram give scrapIQD 180,000 and usdAsIqd 74,000. The lines are Dr Cash 100,000 IQD,
            // Dr Cash 50 USD, Dr Scrap 2 g / Cr Clearing 2 g, Dr Clearing 180,000 IQD, Cr Clearing
            // 50 USD, Dr Clearing 74,000 IQD and Cr Receivables 354,000 IQD. Each currency
            // balances.
            if (debtCurrency == "IQD")
            {
                var usdAsIqd = cashUSD > 0m ? Math.Round(cashUSD * rate, 2) : 0m;
                if (usdAsIqd > 0m)
                {
                    lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, CreditUSD = cashUSD });
                    lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, DebitIQD = usdAsIqd });
                }
                settledIQD = cashIQD + scrapIQD + usdAsIqd;
                lines.Add(new OpeningBalanceItem { AccountId = receivable.Id, CreditIQD = settledIQD, EntityId = customer.Id });
            }
            else
            {
                // Example USD debt: 148,000 IQD cash and 20 USD at 1,480 give iqdAsUsd 100.00. Cr
                // Clearing 148,000 IQD offsets the cash debit, and Dr Clearing 100 USD plus Dr
                // Cash 20 USD match Cr Receivables 120 USD.
                var iqdAsUsd = (cashIQD + scrapIQD) > 0m ? Math.Round((cashIQD + scrapIQD) / rate, 2) : 0m;
                if ((cashIQD + scrapIQD) > 0m)
                {
                    lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, CreditIQD = cashIQD + scrapIQD });
                    if (iqdAsUsd > 0m)
                    {
                        lines.Add(new OpeningBalanceItem { AccountId = clearingAccount.Id, DebitUSD = iqdAsUsd });
                    }
                }
                settledUSD = cashUSD + iqdAsUsd;
                // settledUSD can round to zero; for example, 5 IQD at 1,500 gives 0.00 and is
                // rejected here with an explicit rollback.
                if (settledUSD <= 0m)
                {
                    await _unitOfWork.RollbackTransactionAsync(ct);
                    return new CustomerLedgerCommandResult(false, "قيمة التسديد بعد التحويل صفر. تحقق من المبالغ وسعر الصرف.");
                }
                lines.Add(new OpeningBalanceItem { AccountId = receivable.Id, CreditUSD = settledUSD, EntityId = customer.Id });
            }

            // The description lists each non-zero leg and the settled total in the debt currency.
            // It adds the rate only when one was needed, and appends the trimmed reference and
            // notes when present.
            var paymentParts = new List<string>();
            if (cashIQD   > 0m) paymentParts.Add($"{cashIQD:N0} د.ع");
            if (cashUSD   > 0m) paymentParts.Add($"{cashUSD:N2} $");
            if (scrapWeight > 0m) paymentParts.Add($"كسر {scrapWeight:N3}غ عيار {karat} × {request.ScrapPricePerGram:N0}");
            var rateText = needsRate ? $" | سعر الصرف {rate:N0}" : string.Empty;
            var settledText = debtCurrency == "IQD" ? $"{settledIQD:N0} د.ع" : $"{settledUSD:N2} $";
            var description = $"تسديد مختلط من {customer.CustomerName}: {string.Join(" + ", paymentParts)} = {settledText}{rateText}";
            if (!string.IsNullOrWhiteSpace(request.Reference)) description += " | مرجع: " + request.Reference.Trim();
            if (!string.IsNullOrWhiteSpace(request.Notes)) description += " | " + request.Notes.Trim();

            var entryId = await _accountingEngine.RecordCustomJournalEntryAsync(
                DateTime.UtcNow, refNo, "Customer", description, lines, ct);

            // Allocate the IQD-equivalent settlement into per-invoice buckets.
            var usdRate = rate > 0m ? rate : await GetSystemUsdRateAsync(ct);
            // Allocation is always in IQD. A USD settlement is converted at the request rate, or
            // at the configured rate when none was given; for example, 120 USD × 1,480 = 177,600.
            var allocatedIQD = debtCurrency == "IQD" ? settledIQD : Math.Round(settledUSD * usdRate, 2);
            await _accountingEngine.AllocateCustomerPaymentAsync(
                customer.Id, entryId, refNo, allocatedIQD, ct);

            if (scrapWeight > 0m)
            {
                // Received scrap is also logged in the scrap vault with its karat, purity and
                // weight, tagged with refNo and the customer name.
                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(
                    new ScrapVaultTransaction(karat, purity, scrapWeight, "استلام كسر تسديد دين", refNo + " - " + customer.CustomerName));
            }

            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return new CustomerLedgerCommandResult(true, "تم تسجيل التسديد بنجاح (" + settledText + ").", customer.Id);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    // Use the configured USD→IQD rate; if it was never set, fall back to the
    // system default so an allocation entry is always recorded.
    private async Task<decimal> GetSystemUsdRateAsync(CancellationToken ct)
    {
        // Reads the rate from the first AppConfiguration row without tracking. The nullable
        // projection yields null when no row exists.
        var configuredRate = await _unitOfWork.Repository<AppConfiguration>()
            .Query()
            .AsNoTracking()
            .Select(c => (decimal?)c.UsdToIqdRate)
            .FirstOrDefaultAsync(ct);
        // A null, zero or negative rate falls back to 1500.
        return configuredRate is > 0m ? configuredRate.Value : 1500m;
    }

    // Karats accepted for scrap gold.
    private static readonly int[] SupportedKarats = [24, 22, 21, 18, 14, 10, 9];

    /// <summary>
    /// Returns the first tracked chart-of-accounts row whose AccountCode equals the code, or null
    /// if there is none.
    /// </summary>
    private Task<ChartOfAccount?> FindAccountAsync(string code, CancellationToken ct) =>
        _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == code, ct);
}
