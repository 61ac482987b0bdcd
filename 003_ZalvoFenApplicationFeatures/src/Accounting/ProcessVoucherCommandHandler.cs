/*
 * Records a cash voucher against a caller-chosen offset account: either a receipt into the cashier
 * drawer account or a payment out of it. Handle first requires the Admin role and an open day. It
 * then returns false for a non-positive amount or a blank offset code, and throws for a protected
 * system offset code. Inside a serializable transaction it checks the drawer balance for payments,
 * has the accounting engine record the voucher, then saves and commits. Any exception rolls the
 * transaction back and is rethrown.
 */
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public class ProcessVoucherCommandHandler : IRequestHandler<ProcessVoucherCommand, bool>
{
    private readonly IAccountingEngine _accountingEngine;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public ProcessVoucherCommandHandler(IAccountingEngine accountingEngine, IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _accountingEngine = accountingEngine;
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(ProcessVoucherCommand request, CancellationToken cancellationToken)
    {
        // Both guards run before the amount and offset checks.
        _auth.RequireRole(UserRole.Admin);
        await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);

        // Zero and negative amounts return false without touching the database, whereas a
        // forbidden offset code or a short balance throws.
        if (request.Amount <= 0m) return false;

        // A voucher's offset account must not be one of the protected system accounts.
        if (string.IsNullOrWhiteSpace(request.OffsetAccountCode))
            return false;

        // Membership uses exact string equality against these codes.
        string[] forbiddenOffsetCodes =
        {
            AccountCodes.Cash, AccountCodes.CashierDrawer, AccountCodes.BankAccount, AccountCodes.GoldInventory,
            AccountCodes.ClearingAccount, AccountCodes.RetainedEarnings, AccountCodes.OpeningBalanceEquity,
            AccountCodes.ProfitDistribution, AccountCodes.RoundingDifferences, AccountCodes.CostOfGoodsSold,
            AccountCodes.ManufacturingWaste, AccountCodes.InventoryLossExpense, AccountCodes.InventoryGainRevenue,
            AccountCodes.BankAccount2, AccountCodes.BankAccount3, AccountCodes.CardMachineAccount
        };
        if (forbiddenOffsetCodes.Contains(request.OffsetAccountCode))
            throw new InvalidOperationException(
                $"لا يمكن استخدام حساب {request.OffsetAccountCode} كحساب مقابل للسند. اختر حساب إيرادات/مصروفات.");

        string vaultAccountCode = AccountCodes.CashierDrawer; // Cash vault account (الخزنة النقدية)

        // Serializable isolation keeps the balance read below and the posted voucher inside one
        // transaction that commits or rolls back together.
        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            if (!request.IsReceipt)
            {
                // Check Daily Drawer Balance before sending cash out (سند صرف)
                var vault = await _unitOfWork.Repository<ChartOfAccount>().Query()
                    .FirstOrDefaultAsync(a => a.AccountCode == vaultAccountCode, cancellationToken)
                    ?? throw new InvalidOperationException("حساب الخزنة غير موجود.");

                // Grouping on a constant folds all of the vault's lines into one group, so a
                // single query gives net debit minus credit per currency. With no lines the result
                // is null and the balance falls back to 0. For example, IQD debits of 500 and
                // credits of 200 give 300.
                var balances = await _unitOfWork.Repository<JournalEntryLine>().Query()
                    .Where(l => l.AccountId == vault.Id)
                    .GroupBy(l => 1)
                    .Select(g => new
                    {
                        BalanceIQD = g.Sum(l => l.DebitIQD) - g.Sum(l => l.CreditIQD),
                        BalanceUSD = g.Sum(l => l.DebitUSD) - g.Sum(l => l.CreditUSD),
                        BalanceGold = g.Sum(l => l.DebitGold) - g.Sum(l => l.CreditGold)
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // Any currency other than IQD, USD or Gold yields 0, so a positive payment in it
                // always fails the check below.
                decimal currentDrawerBalance = request.Currency switch
                {
                    "IQD" => balances?.BalanceIQD ?? 0m,
                    "USD" => balances?.BalanceUSD ?? 0m,
                    "Gold" => balances?.BalanceGold ?? 0m,
                    _ => 0m
                };

                // With a balance of 300, a payment of 300 passes and 300.01 throws.
                if (request.Amount > currentDrawerBalance)
                    throw new InvalidOperationException($"الرصيد غير كافٍ في درج الكاشير. المتوفر: {currentDrawerBalance:N2} {request.Currency}");
            }

            await _accountingEngine.RecordVoucherAsync(
                vaultAccountCode,
                request.OffsetAccountCode,
                request.Amount,
                request.Currency,
                request.IsReceipt,
                request.Notes,
                cancellationToken);

            // Changes are saved before the commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch (Exception)
        {
            // Rollback covers every failure after the transaction began, including the balance
            // check, and the original exception is rethrown.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
