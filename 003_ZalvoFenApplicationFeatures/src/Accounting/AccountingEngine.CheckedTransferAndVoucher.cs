/*
 * Posts two kinds of double-entry journal entries: an internal transfer between two
 * chart-of-accounts entries, and a cash receipt or payment voucher between a vault account and an
 * offset account. Both methods look up their accounts by code and place one amount in the IQD, USD
 * or Gold columns according to the currency string. Each then adds a credit line and a debit line
 * to a new JournalEntry, balances against account 5900, validates, and queues the entry through
 * the shared unit of work. Only the transfer checks the source balance first.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// محرك العمليات المحاسبية المتقدم (Advanced Accounting Engine)
/// يوفر واجهات برمجية موحدة لتسجيل القيود المحاسبية الآلية مع دعم تعدد العملات،
/// تعدد العيارات، وتطبيق معالجات فروقات التقريب الذكية.
/// </summary>
public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// تنفيذ عملية التحويل الداخلي بين خزنتين محاسبيتين مع دعم كافة العملات والعيارات
    /// </summary>
    public async Task ExecuteTransferAsync(
        string sourceAccountCode,
        string destAccountCode,
        string currency,
        decimal amount,
        int karat,
        decimal purity,
        string? notes,
        CancellationToken ct = default)
    {
        // Both accounts are resolved by code before anything is built, and either one missing
        // stops the transfer.
        var sourceAcc = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == sourceAccountCode, ct);

        var destAcc = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == destAccountCode, ct);

        if (sourceAcc == null || destAcc == null)
            throw new InvalidOperationException("لم يتم العثور على حسابات التحويل.");

        // 1. التحقق من توفر الرصيد في الحساب المصدر لضمان عدم الوقوع في رصيد سالب
        var existingLines = _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(l => l.AccountId == sourceAcc.Id && !l.IsDeleted && !l.JournalEntry.IsDeleted);

        // The balance is debits minus credits over the source account's non-deleted lines in
        // non-deleted entries, in the column for the currency. Any currency string other than USD
        // or Gold reads the IQD columns. With no lines the sum is 0, so any positive amount fails.
        var currentBalance = currency switch
        {
            "USD" => await existingLines.SumAsync(l => l.DebitUSD - l.CreditUSD, ct),
            "Gold" => await existingLines.SumAsync(l => l.DebitGold - l.CreditGold, ct),
            _ => await existingLines.SumAsync(l => l.DebitIQD - l.CreditIQD, ct)
        };

        // The comparison is strictly greater-than, so moving the whole balance is allowed. With
        // 250 USD available, 250 passes and 250.01 throws.
        if (amount > currentBalance)
        {
            throw new InvalidOperationException($"رصيد الحساب المصدر ({sourceAcc.AccountName}) غير كافٍ لإتمام عملية التحويل. " +
                $"المتوفر: {currentBalance:N2} {currency} | المطلوب: {amount:N2} {currency}.");
        }

        // 2. تسجيل قيد التحويل الداخلي المزدوج ذرياً والمعادلة بالحساب المساعد رقم (5900)
        var entry = new JournalEntry($"TRF-{DateTime.UtcNow:MMddHHmmss}", $"تحويل داخلي - {notes}", "VaultTransfer");

        // طرف الدائن: سحب المبلغ من الحساب المصدر
        decimal sourceCreditIQD = currency == "IQD" ? amount : 0;
        decimal sourceCreditUSD = currency == "USD" ? amount : 0;
        decimal sourceCreditGold = currency == "Gold" ? amount : 0;

        // The source line carries the amount only in credit positions and the destination line in
        // the matching debit positions. A 100 USD transfer therefore credits the source 100 USD
        // and debits the destination 100 USD, with the same karat and purity on both lines.
        entry.AddLine(sourceAcc.Id, 0, sourceCreditIQD, 0, sourceCreditUSD, 0, 0, 0, sourceCreditGold, karat, purity, $"محول إلى {destAcc.AccountName}");

        // طرف المدين: خصم المبلغ وإضافته إلى الحساب الوجهة
        decimal destDebitIQD = currency == "IQD" ? amount : 0;
        decimal destDebitUSD = currency == "USD" ? amount : 0;
        decimal destDebitGold = currency == "Gold" ? amount : 0;

        entry.AddLine(destAcc.Id, destDebitIQD, 0, destDebitUSD, 0, 0, 0, destDebitGold, 0, karat, purity, $"محول من {sourceAcc.AccountName}");

        // The id of account 5900 goes to AutoBalanceWithRoundingAccount so that any leftover
        // difference is posted there. This runs before ValidateBalance, which then checks the
        // balanced entry.
        entry.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
        entry.ValidateBalance();

        // The entry is only added to the repository, and nothing in this method saves the unit of
        // work.
        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
    }

    /// <summary>
    /// تسجيل سند قبض أو دفع نقدي (Receipt / Payment Voucher)
    /// </summary>
    public async Task CreateVoucherAsync(
        bool isReceipt,
        string vaultAccountCode,
        string offsetAccountCode,
        string currency,
        decimal amount,
        string? notes,
        CancellationToken ct = default)
    {
        // The vault account is checked before the offset account is queried, so a missing vault is
        // reported first.
        var vaultAcc = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == vaultAccountCode, ct);

        if (vaultAcc == null) throw new InvalidOperationException("حساب الصندوق غير موجود.");
        var offsetAcc = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == offsetAccountCode, ct);

        if (offsetAcc == null) throw new InvalidOperationException($"الحساب المقابل {offsetAccountCode} غير موجود.");

        // This bracketed label serves as both the entry description and every line's description.
        string fullDesc = $"[{(isReceipt ? "سند قبض" : "سند دفع")}] {notes}";
        var entry = new JournalEntry($"VOU-{DateTime.Now:MMddHHmmss}", fullDesc, isReceipt ? "ReceiptVoucher" : "PaymentVoucher");

        decimal amtIQD = currency == "IQD" ? amount : 0;
        decimal amtUSD = currency == "USD" ? amount : 0;
        decimal amtGold = currency == "Gold" ? amount : 0;

        // A receipt debits the vault and credits the offset account. A payment swaps the two
        // sides, crediting the vault.
        if (isReceipt)
        {
            // Karat 21 and purity 875m are passed as fixed values on every voucher line, whatever
            // the currency.
            entry.AddLine(vaultAcc.Id, amtIQD, 0, amtUSD, 0, 0, 0, amtGold, 0, 21, 875m, fullDesc);
            entry.AddLine(offsetAcc.Id, 0, amtIQD, 0, amtUSD, 0, 0, 0, amtGold, 21, 875m, fullDesc);
        }
        else
        {
            entry.AddLine(offsetAcc.Id, amtIQD, 0, amtUSD, 0, 0, 0, amtGold, 0, 21, 875m, fullDesc);
            entry.AddLine(vaultAcc.Id, 0, amtIQD, 0, amtUSD, 0, 0, 0, amtGold, 21, 875m, fullDesc);
        }

        // Balancing and validation follow the same order as in the transfer.
        entry.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
        entry.ValidateBalance();

        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
    }
}
