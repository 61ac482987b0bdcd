using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// One row in the voucher's account picker. The picker typically filters by
/// Category — for receipts (قبض) this would be the cash + AP accounts; for
/// payments (صرف) the cash/bank accounts. The Code is what the
/// ProcessVoucherCommand consumes; DisplayName is what the user reads.
/// </summary>
public class VoucherAccountDto
{
    /// <summary>
    /// Empty-string defaults keep DisplayName from concatenating nulls.
    /// </summary>
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Composite display string used by the voucher's account combobox: name
    /// plus the code in parentheses so two accounts with the same Arabic name
    /// (entered years apart) remain unambiguous.
    /// </summary>
    public string DisplayName => AccountName + " (" + AccountCode + ")";
}

/// <summary>
/// Pulls the chart-of-accounts picker the voucher chooses from. Hard-codes
/// the categories the standard receipt (قبض) / payment (صرف) dialogs
/// expose — extending later is a one-line change.
/// </summary>
public record GetVoucherAccountsQuery : IRequest<List<VoucherAccountDto>>;

/// <summary>
/// Returns only the accounts whose Category is one of four fixed names; accounts with any other
/// category value never appear in the picker.
/// </summary>
public class GetVoucherAccountsQueryHandler : IRequestHandler<GetVoucherAccountsQuery, List<VoucherAccountDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

    public GetVoucherAccountsQueryHandler(IUnitOfWork unitOfWork, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    /// <summary>
    /// If no account carries one of these categories, the result is an empty list, not an error.
    /// </summary>
    public async Task<List<VoucherAccountDto>> Handle(GetVoucherAccountsQuery request, CancellationToken cancellationToken)
    {
        // The chart of accounts carries no category, so each of the four categories is the set of
        // account codes that holds it.
        var categories = new Dictionary<string, string>
        {
            [AccountCodes.Cash] = "Cash",
            [AccountCodes.CashierDrawer] = "Cash",
            [AccountCodes.BankAccount] = "Bank",
            [AccountCodes.BankAccount2] = "Bank",
            [AccountCodes.BankAccount3] = "Bank",
            [AccountCodes.CardMachineAccount] = "CardMachine",
            [AccountCodes.AccountsPayable] = "AccountsPayable",
        };
        var codes = categories.Keys.ToList();
        // IgnoreQueryFilters: the chart of accounts is shared across branches
        // and must remain visible to every voucher dialog regardless of which
        // branch the operator is currently signed into.
        var accounts = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .IgnoreQueryFilters()
            .Where(c => codes.Contains(c.AccountCode))
            .Select(c => new VoucherAccountDto
            {
                AccountCode = c.AccountCode,
                AccountName = c.AccountName,
            })
            .ToListAsync(cancellationToken);
        accounts.ForEach(a => a.Category = categories[a.AccountCode]);
        return accounts.OrderBy(a => a.Category).ThenBy(a => a.AccountCode).ToList();
    }
}

/// <summary>
/// Receipt (قبض / IsReceipt=true) or payment (صرف / IsReceipt=false) voucher
/// against a chosen offset account. The «لحسابي» side (cash drawer, bank,
/// card-machine) is fixed — only the OTHER side is user-selected via
/// OffsetAccountCode.
/// </summary>
public record ProcessVoucherCommand(
    bool IsReceipt,
    string OffsetAccountCode,
    decimal Amount,
    string Currency,
    string Notes) : IRequest<bool>;
