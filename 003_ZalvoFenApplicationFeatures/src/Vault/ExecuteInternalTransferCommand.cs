/*
 * Moves an amount between two of the ledger accounts listed in GetAccountCode, for a user with the
 * cashier role. The handler checks the role, refuses the request if today is already closed,
 * validates the amount and the two account names, and maps each display name to a ledger code.
 * Only then does it open a serializable transaction, have the accounting engine record the
 * transfer, save and commit. Any failure inside the transaction rolls it back and rethrows, so the
 * caller gets either true or an exception.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Accounting;
using System.Data;

namespace ZalvoFen.Application.Features.Vault;

/// <summary>
/// SourceAccount and DestinationAccount hold display names, not ledger codes, and must match a name
/// in GetAccountCode exactly.
/// </summary>
public record ExecuteInternalTransferCommand(
    decimal Amount,
    string Currency,
    string SourceAccount,
    string DestinationAccount,
    string Notes
) : IRequest<bool>;

public class ExecuteInternalTransferCommandHandler : IRequestHandler<ExecuteInternalTransferCommand, bool>
{
    private readonly IAccountingEngine _accountingEngine;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

    public ExecuteInternalTransferCommandHandler(IAccountingEngine accountingEngine, IUnitOfWork unitOfWork, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
    {
        _accountingEngine = accountingEngine;
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(ExecuteInternalTransferCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Cashier);
        if (await Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");

        // Zero and negative amounts are refused before any lookup or transaction, so 0 and -5 both
        // throw here.
        if (request.Amount <= 0)
            throw new InvalidOperationException("مبلغ التحويل يجب أن يكون أكبر من الصفر.");
        // Compares the raw names with exact string equality, before they are mapped to codes.
        if (request.SourceAccount == request.DestinationAccount)
            throw new InvalidOperationException("لا يمكن التحويل لنفس الحساب.");

        // Both lookups run before the transaction starts, so an unknown name throws with nothing
        // to roll back.
        string sourceCode = GetAccountCode(request.SourceAccount);
        string destCode = GetAccountCode(request.DestinationAccount);

        await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            await _accountingEngine.RecordInternalTransferAsync(
                sourceCode,
                destCode,
                request.Amount,
                request.Currency,
                request.Notes,
                21,
                875m,
                cancellationToken);

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Maps an exact display name to a ledger account code. Any other name, including an empty one,
    /// is refused with an exception.
    /// </summary>
    internal static string GetAccountCode(string name) => name switch
    {
        "الخزنة الرئيسية" => AccountCodes.Cash,
        "الحساب البنكي" => AccountCodes.BankAccount,
        "كي كارد" => AccountCodes.CardMachineAccount,
        "حساب بنكي إضافي 2" => AccountCodes.BankAccount2,
        "حساب بنكي إضافي 3" => AccountCodes.BankAccount3,
        "درج الكاشير" => AccountCodes.CashierDrawer,
        _ => throw new InvalidOperationException("الحساب المحدد غير معروف.")
    };
}
