/*
 * Records an admin-only manual deposit or withdrawal on one vault account. Handle checks the role,
 * that today is not closed, that the amount is positive and that the description is not blank,
 * then maps the vault label to an account code and opens a serializable transaction. For a
 * withdrawal it sums that account's journal lines in the requested currency and rejects any amount
 * above that balance. The accounting engine then posts the movement, changes are saved and
 * committed, and any exception inside the transaction rolls it back and is rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Vault
{
    public class ProcessManualVaultTransactionCommandHandler : IRequestHandler<ProcessManualVaultTransactionCommand, bool>
    {
        private readonly IAccountingEngine _accountingEngine;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public ProcessManualVaultTransactionCommandHandler(IAccountingEngine accountingEngine,
                                                           IUnitOfWork unitOfWork,
                                                           IAuthorizationService auth)
        {
            _accountingEngine = accountingEngine;
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<bool> Handle(ProcessManualVaultTransactionCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);
            if (await ZalvoFen.Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
                throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");

            if (request.Amount <= 0)
                throw new InvalidOperationException("المبلغ يجب أن يكون أكبر من الصفر.");

            if (string.IsNullOrWhiteSpace(request.Description))
                throw new InvalidOperationException("يجب كتابة وصف أو بيان للحركة.");

            // Any label not listed, including null, falls back to AccountCodes.Cash, so an
            // unmatched name posts to that account instead of failing.
            string vaultAccountCode = request.VaultAccountName switch
            {
                "درج الكاشير" => AccountCodes.CashierDrawer,
                "الخزنة الرئيسية" => AccountCodes.Cash,
                "الحساب البنكي" => AccountCodes.BankAccount,
                "كي كارد" => AccountCodes.CardMachineAccount,
                "حساب بنكي إضافي 2" => AccountCodes.BankAccount2,
                "حساب بنكي إضافي 3" => AccountCodes.BankAccount3,
                _ => AccountCodes.Cash
            };

            // The checks above throw before this point, so they need no rollback; from here on,
            // the balance read and the posting share one transaction at the strictest isolation
            // level.
            await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            try
            {
                if (!request.IsDeposit)
                {
                    var vault = await _unitOfWork.Repository<ChartOfAccount>().Query()
                        .FirstOrDefaultAsync(a => a.AccountCode == vaultAccountCode, cancellationToken);

                    if (vault == null)
                        throw new InvalidOperationException("حساب الخزنة غير موجود.");

                    // Grouping on a constant puts every line of the account into one group, so all
                    // three sums come back in a single row. With no lines there is no group and
                    // balanceRow is null, which counts as zero below. For example, IQD debits of
                    // 500 and credits of 200 give a balance of 300.
                    var balanceRow = await _unitOfWork.Repository<JournalEntryLine>().Query()
                        .Where(l => l.AccountId == vault.Id)
                        .GroupBy(l => 1)
                        .Select(g => new
                        {
                            BalanceIQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                            BalanceUSD = g.Sum(l => l.DebitUSD - l.CreditUSD),
                            BalanceGold = g.Sum(l => l.DebitGold - l.CreditGold)
                        })
                        .FirstOrDefaultAsync(cancellationToken);

                    // An unrecognised currency gives a balance of 0, so any withdrawal in it fails
                    // the check below, because Amount is always positive here.
                    decimal balance = request.Currency switch
                    {
                        "IQD" => balanceRow?.BalanceIQD ?? 0,
                        "USD" => balanceRow?.BalanceUSD ?? 0,
                        "Gold" => balanceRow?.BalanceGold ?? 0,
                        _ => 0
                    };

                    // With a balance of 300, an amount of 300 passes and 300.01 is rejected.
                    if (request.Amount > balance)
                        throw new InvalidOperationException($"الرصيد غير كافٍ في الخزنة. المتوفر: {balance:N2} {request.Currency}");
                }

                // Deposits skip the balance check and come straight here.
                await _accountingEngine.RecordLiquidityTransactionAsync(
                    vaultAccountCode,
                    request.Amount,
                    request.Currency,
                    request.IsDeposit,
                    request.Category,
                    request.Description,
                    request.EntityId,
                    cancellationToken);

                // Saving before the commit writes the engine's pending entries inside the open
                // transaction.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
                return true;
            }
            catch (Exception)
            {
                // The bare throw keeps the original exception and stack trace after the rollback.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
    }
}
