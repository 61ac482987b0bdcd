/*
 * Records a cash deposit into or withdrawal from the vault as a two-line journal entry. The vault
 * account is found by code 1110, and the other account is chosen from the category by
 * GetLiquidityOffsetAccountCode. The lines are posted in one currency, balanced against account
 * 5900, validated, and then handed to the unit of work's repository.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// تسجيل قيد خزنة (إيداع أو سحب نقدي) بشكل آلي منفصل عن الأطراف الأساسية.
    /// </summary>
    public async Task RecordLiquidityTransactionAsync(bool isDeposit, string category, decimal amount, string currency, string notes, CancellationToken ct = default)
    {
        try
        {
            string vaultAccountCode = "1110";
            var liquidityAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == vaultAccountCode, ct);
            if (liquidityAccount is null) throw new InvalidOperationException("حساب الصندوق غير موجود.");

            // For a withdrawal, any category other than an owner withdrawal throws here, before
            // any entry is built, so expenses cannot be posted through this method.
            string offsetAccountCode = GetLiquidityOffsetAccountCode(isDeposit, category);

            var offsetAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == offsetAccountCode, ct);
            if (offsetAccount is null) throw new InvalidOperationException($"حساب الإيراد/المصروف {offsetAccountCode} غير موجود.");

            string typeNote = $"[{category}] {notes}";
            // The reference is "LIQ-" followed by the local month, day, hour, minute and second,
            // with no year and no further suffix.
            var je = new JournalEntry(
                $"LIQ-{DateTime.Now:MMddHHmmss}",
                typeNote,
                isDeposit ? "Deposit" : "Withdrawal");

            // Only the exact strings IQD, USD and Gold match, and any other currency leaves every
            // amount zero. The debit and credit values are equal, so 500 USD becomes a 500 USD
            // debit on one line and a 500 USD credit on the other.
            decimal liquidityDebitIQD  = currency == "IQD" ? amount : 0;
            decimal liquidityCreditIQD = currency == "IQD" ? amount : 0;
            decimal liquidityDebitUSD  = currency == "USD" ? amount : 0;
            decimal liquidityCreditUSD = currency == "USD" ? amount : 0;
            decimal liquidityDebitGold  = currency == "Gold" ? amount : 0;
            decimal liquidityCreditGold = currency == "Gold" ? amount : 0;

            if (isDeposit)
            {
                // إيداع: مدين على الخزنة، دائن على الحساب المقابل
                je.AddLine(liquidityAccount.Id, liquidityDebitIQD, 0, liquidityDebitUSD, 0, 0, 0, liquidityDebitGold, 0, 21, 875m, typeNote);
                // On a deposit the vault takes the debit and the offset account the credit.
                je.AddLine(offsetAccount.Id, 0, liquidityCreditIQD, 0, liquidityCreditUSD, 0, 0, 0, liquidityCreditGold, 21, 875m, typeNote);
            }
            else
            {
                // سحب: دائن على الخزنة، مدين على الحساب المقابل
                je.AddLine(offsetAccount.Id, liquidityDebitIQD, 0, liquidityDebitUSD, 0, 0, 0, liquidityDebitGold, 0, 21, 875m, typeNote);
                // On a withdrawal the sides swap, so the vault is credited.
                je.AddLine(liquidityAccount.Id, 0, liquidityCreditIQD, 0, liquidityCreditUSD, 0, 0, 0, liquidityCreditGold, 21, 875m, typeNote);
            }

            // موازنة نهائية إن وجدت لفروقات تقريب
            var roundingAccount = await GetAccountIdAsync("5900", ct);
            // This runs before ValidateBalance, so any rounding difference is absorbed before the
            // balance check.
            je.AutoBalanceWithRoundingAccount(roundingAccount);

            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Picks the counter account of a vault deposit or withdrawal from its category.
    /// </summary>
    private static string GetLiquidityOffsetAccountCode(bool isDeposit, string category)
    {
        // تحديد رمز حساب المذكور بناءً على النوع والفئة
        string offsetAccountCode = "5200"; // سحب أخرى افتراضياً للسحب

        if (isDeposit)
        {
            // Categories are compared exactly. Any deposit category not listed gets 4300, the same
            // as "أخرى".
            if (category == "إيداع سيولة" || category == "إيداع رأس مال")
                offsetAccountCode = "3100"; // رأس المال
            else if (category == "SalesRevenue" || category == "إيرادات مبيعات")
                offsetAccountCode = "4100"; // المبيعات
            else if (category == "أخرى")
                offsetAccountCode = "4300"; // إيرادات أخرى
            else
                offsetAccountCode = "4300"; // قيمة افتراضية للإيداعات الأخرى
        }
        else
        {
            // Owner withdrawals post against 3110. Every other withdrawal category throws,
            // pointing the user to the expenses screen.
            if (ExpenseAccountRouting.IsOwnerWithdrawal(category))
                offsetAccountCode = "3110"; // سحوبات الشريك 
            else
                throw new InvalidOperationException("تسجيل المصروفات من الخزنة متوقف. يرجى استخدام شاشة المصروفات لتسجيل أي مصروف.");
        }

        return offsetAccountCode;
    }
}
