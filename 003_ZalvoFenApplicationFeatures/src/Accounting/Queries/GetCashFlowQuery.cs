using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetCashFlowQuery : IRequest<CashFlowDto>
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

public class CashFlowDto
{
    // ── IQD Cash Flow ──
    public decimal CashInflowsIQD { get; set; }
    public decimal CashOutflowsIQD { get; set; }
    public decimal NetCashFlowIQD => CashInflowsIQD - CashOutflowsIQD;
    public decimal StartingBalanceIQD { get; set; }
    public decimal EndingBalanceIQD => StartingBalanceIQD + NetCashFlowIQD;

    // ── USD Cash Flow ──
    public decimal CashInflowsUSD { get; set; }
    public decimal CashOutflowsUSD { get; set; }
    public decimal NetCashFlowUSD => CashInflowsUSD - CashOutflowsUSD;
    public decimal StartingBalanceUSD { get; set; }
    public decimal EndingBalanceUSD => StartingBalanceUSD + NetCashFlowUSD;

    // ── EUR Cash Flow ──
    public decimal CashInflowsEUR { get; set; }
    public decimal CashOutflowsEUR { get; set; }
    public decimal NetCashFlowEUR => CashInflowsEUR - CashOutflowsEUR;
    public decimal StartingBalanceEUR { get; set; }
    public decimal EndingBalanceEUR => StartingBalanceEUR + NetCashFlowEUR;

    // ── Gold (21K in grams) Cash Flow ──
    public decimal CashInflowsGold { get; set; }
    public decimal CashOutflowsGold { get; set; }
    public decimal NetCashFlowGold => CashInflowsGold - CashOutflowsGold;
    public decimal StartingBalanceGold { get; set; }
    public decimal EndingBalanceGold => StartingBalanceGold + NetCashFlowGold;
}

public class GetCashFlowQueryHandler : IRequestHandler<GetCashFlowQuery, CashFlowDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetCashFlowQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<CashFlowDto> Handle(GetCashFlowQuery request, CancellationToken cancellationToken)
    {
        // Only lines on these six account codes (the main cash box, the drawer, the card machine and
        // the banks) count as cash; journal lines on any other account are left out.
        var cashAccountCodes = new[] { AccountCodes.Cash, AccountCodes.CashierDrawer, AccountCodes.BankAccount, AccountCodes.CardMachineAccount, AccountCodes.BankAccount2, AccountCodes.BankAccount3 };

        // Lines of deleted journal entries are left out, so only entries still in force affect the
        // figures.
        var cashLines = _unitOfWork.Repository<JournalEntryLine>().Query()
            .Where(l => !l.JournalEntry.IsDeleted &&
                        cashAccountCodes.Contains(l.Account.AccountCode));
        var cashEntries = cashLines;

        // Both date bounds are inclusive and are tested against the line's CreatedAt value;
        // leaving either bound null leaves that side of the range open.
        if (request.FromDate.HasValue)
            cashEntries = cashEntries.Where(l => l.CreatedAt >= request.FromDate.Value);
        if (request.ToDate.HasValue)
            cashEntries = cashEntries.Where(l => l.CreatedAt <= request.ToDate.Value);

        var entries = await cashEntries.ToListAsync(cancellationToken);

        // ── Calculate balances by currency ──
        var iqdNet = entries.Sum(x => x.DebitIQD - x.CreditIQD);
        var usdNet = entries.Sum(x => x.DebitUSD - x.CreditUSD);
        var eurNet = entries.Sum(x => x.DebitEUR - x.CreditEUR);
        // Each line's gold weight is scaled to 21-carat grams by purity over 875; for example 10 g
        // at purity 750 gives 10 × 750 / 875 ≈ 8.57 g. A purity of zero or below leaves the weight
        // as it is.
        var goldNet = entries.Sum(x => (x.DebitGold - x.CreditGold) * (x.Purity > 0 ? x.Purity / 875m : 1m));

        // ── Calculate inflows/outflows by currency ──
        var iqdInflows = entries.Sum(x => x.DebitIQD);
        var iqdOutflows = entries.Sum(x => x.CreditIQD);
        var usdInflows = entries.Sum(x => x.DebitUSD);
        var usdOutflows = entries.Sum(x => x.CreditUSD);
        var eurInflows = entries.Sum(x => x.DebitEUR);
        var eurOutflows = entries.Sum(x => x.CreditEUR);
        var goldInflows = entries.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity / 875m : 1m));
        var goldOutflows = entries.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity / 875m : 1m));

        // ── Starting balances from the cash lines in force before the start date ──
        decimal startIqd = 0, startUsd = 0, startEur = 0, startGold = 0;
        if (request.FromDate.HasValue)
        {
            var prior = await cashLines.Where(l => l.CreatedAt < request.FromDate.Value).ToListAsync(cancellationToken);
            startIqd = prior.Sum(x => x.DebitIQD - x.CreditIQD);
            startUsd = prior.Sum(x => x.DebitUSD - x.CreditUSD);
            startEur = prior.Sum(x => x.DebitEUR - x.CreditEUR);
            startGold = prior.Sum(x => (x.DebitGold - x.CreditGold) * (x.Purity > 0 ? x.Purity / 875m : 1m));
        }

        return new CashFlowDto
        {
            CashInflowsIQD = iqdInflows,
            CashOutflowsIQD = iqdOutflows,
            StartingBalanceIQD = startIqd,

            CashInflowsUSD = usdInflows,
            CashOutflowsUSD = usdOutflows,
            StartingBalanceUSD = startUsd,

            CashInflowsEUR = eurInflows,
            CashOutflowsEUR = eurOutflows,
            StartingBalanceEUR = startEur,

            CashInflowsGold = goldInflows,
            CashOutflowsGold = goldOutflows,
            StartingBalanceGold = startGold
        };
    }
}
