/*
 * Serves two MediatR requests about a customer's credit settings. The update path requires the
 * Admin role, loads the CustomerLedger, snapshots its old limits, applies the new ones, adds an
 * AuditLog row and saves both through the shared unit of work. The query path requires the Cashier
 * role and pairs the stored limits with receivable balances summed from journal lines.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// One class handles both requests and shares the injected unit of work, authorization and
/// current-user services between them.
/// </summary>
public class CustomerCreditHandlers :
    IRequestHandler<UpdateCustomerCreditLimitCommand, bool>,
    IRequestHandler<GetCustomerCreditInfoQuery, CustomerCreditInfoDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    private readonly ICurrentUserService _currentUser;

    public CustomerCreditHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth, ICurrentUserService currentUser)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(UpdateCustomerCreditLimitCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);

        var customer = await _unitOfWork.Repository<CustomerLedger>().GetByIdAsync(request.CustomerId);
        // An unknown customer yields false, and nothing is written, including the audit row.
        if (customer is null) return false;

        // This string is built before SetCreditLimits runs, so the audit text records the limits
        // as they stood before the change.
        var oldValues = $"IQD: {customer.CreditLimit}, USD: {customer.CreditLimitUSD}, Gold: {customer.CreditLimitGold}, HardLimit: {customer.HardLimitEnabled}";
        customer.SetCreditLimits(request.CreditLimitIQD, request.CreditLimitUSD, request.CreditLimitGold, request.HardLimitEnabled, request.MonthlyInterestRate);

        // Log this change in AuditLog
        var auditLog = new Domain.Entities.AuditLog
        {
            UserId = _currentUser.UserId ?? "unknown",
            TableName = nameof(CustomerLedger),
            ActionType = "CreditLimitChanged",
            OldValues = oldValues,
            NewValues = $"IQD: {request.CreditLimitIQD}, USD: {request.CreditLimitUSD}, Gold: {request.CreditLimitGold}, HardLimit: {request.HardLimitEnabled}"
        };
        await _unitOfWork.Repository<Domain.Entities.AuditLog>().AddAsync(auditLog);

        // One save call persists both the changed ledger and the audit row added above.
        await _unitOfWork.SaveChangesAsync(ct);
        return true;
    }

    public async Task<CustomerCreditInfoDto> Handle(GetCustomerCreditInfoQuery request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Cashier);

        var customer = await _unitOfWork.Repository<CustomerLedger>().GetByIdAsync(request.CustomerId);
        // A missing customer gets an empty DTO rather than null.
        if (customer is null) return new CustomerCreditInfoDto();

        // Calculate current debt from Journal Entries for this customer
        var receivablesAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable, ct);

        decimal debtIQD = 0, debtUSD = 0, debtGold = 0;

        // If the chart has no receivables account, all three debts stay zero.
        if (receivablesAccount != null)
        {
            // Filtering to one customer leaves at most one group, and no matching lines gives
            // null. Gold is summed as weight times Purity/1000, so a 10 g debit at purity 750 adds
            // 7.5.
            var calculatedBalances = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => x.AccountId == receivablesAccount.Id && x.EntityId == request.CustomerId)
                .GroupBy(x => x.EntityId)
                .Select(g => new
                {
                    IQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                    USD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                    Gold = g.Sum(x => (x.DebitGold * x.Purity / 1000m) - (x.CreditGold * x.Purity / 1000m))
                })
                .FirstOrDefaultAsync(ct);

            if (calculatedBalances != null)
            {
                // Net credit balances are clamped to zero, so a customer who overpaid shows no
                // debt rather than a negative one.
                debtIQD = Math.Max(0, calculatedBalances.IQD);
                debtUSD = Math.Max(0, calculatedBalances.USD);
                debtGold = Math.Max(0, calculatedBalances.Gold);
            }
        }

        return new CustomerCreditInfoDto
        {
            CustomerId = customer.Id,
            CustomerName = customer.CustomerName,
            CurrentDebtIQD = debtIQD,
            CurrentDebtUSD = debtUSD,
            CurrentGoldWeight = debtGold,
            CreditLimitIQD = customer.CreditLimit,
            CreditLimitUSD = customer.CreditLimitUSD,
            CreditLimitGold = customer.CreditLimitGold,
            HardLimitEnabled = customer.HardLimitEnabled,
            MonthlyInterestRate = customer.MonthlyInterestRate
        };
    }
}
