/*
 * Two accountant-only report handlers share one unit of work, and each checks the Accountant role
 * before it runs any query. The zakat handler converts vault and showroom gold to a 24k-equivalent
 * weight and compares it with the configured nisab. When the nisab is reached, it adds the cash
 * balance and charges 2.5% of the total. The tax handler sums the VAT-payable and labor-revenue
 * journal lines within a date range, each as credit minus debit.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Reports;

public record TaxAssessmentDto(decimal TotalTaxableLabor, decimal CalculatedVAT);
public record GetZakatAssessmentQuery(decimal Live24kPrice) : IRequest<ZakatAssessmentDto>;
public record GetTaxAssessmentQuery(DateTime StartDate, DateTime EndDate) : IRequest<TaxAssessmentDto>;
public class TaxZakatHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth) :
    IRequestHandler<GetZakatAssessmentQuery, ZakatAssessmentDto>,
    IRequestHandler<GetTaxAssessmentQuery, TaxAssessmentDto>
{
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly IAuthorizationService _auth = auth;

    public async Task<ZakatAssessmentDto> Handle(GetZakatAssessmentQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);
        var items = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom)
            .ToListAsync(cancellationToken);

        // Items are loaded first and converted in memory, so each item's purity is resolved from
        // its Karat and Purity values before the weights are summed.
        decimal total24kEquivalentWeight = items.Sum(x => GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)));
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
        // If there is no configuration row, or its value is null, the nisab falls back to 85
        // grams.
        decimal nisabGrams = config?.ZakatNisabGrams ?? 85.0m;
        bool isNisabReached = total24kEquivalentWeight >= nisabGrams;

        var cashAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.Cash, cancellationToken);
        decimal totalCash = 0;
        if (cashAccount != null)
        {
            var cashLines = await _unitOfWork.Repository<JournalEntryLine>().Query().Where(x => x.AccountId == cashAccount.Id).ToListAsync(cancellationToken);
            // The cash balance is debits minus credits over all time, with no date filter applied.
            totalCash = cashLines.Sum(x => x.DebitIQD - x.CreditIQD);
            // A negative cash balance counts as zero, so it can never lower the zakat on the gold.
            if (totalCash < 0) totalCash = 0;
        }

        decimal zakatDue = 0;
        // A price of zero or less gives zero zakat, even when the nisab is reached.
        if (isNisabReached && request.Live24kPrice > 0)
        {
            // For example, 100 g at a price of 1000 gives 100000; adding 5000 cash makes 105000,
            // and 2.5% of that is 2625.
            zakatDue = ((total24kEquivalentWeight * request.Live24kPrice) + totalCash) * 0.025m;
        }

        return new ZakatAssessmentDto(total24kEquivalentWeight, totalCash, isNisabReached, zakatDue);
    }

    public async Task<TaxAssessmentDto> Handle(GetTaxAssessmentQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);
        var vatAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.VATPayable, cancellationToken);
        var laborRevAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.LaborRevenue, cancellationToken);

        decimal calculatedVAT = 0m;
        if (vatAccount != null)
        {
            var vatLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == vatAccount.Id && x.JournalEntry!.CreatedAt >= request.StartDate && x.JournalEntry.CreatedAt <= request.EndDate)
                .ToListAsync(cancellationToken);
            // The sum is credit minus debit, so net VAT refunds or reversals can make the result
            // negative.
            calculatedVAT = vatLines.Sum(x => x.CreditIQD - x.DebitIQD);
        }

        decimal totalTaxableLabor = 0m;
        if (laborRevAccount != null)
        {
            var laborLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == laborRevAccount.Id && x.JournalEntry!.CreatedAt >= request.StartDate && x.JournalEntry.CreatedAt <= request.EndDate)
                .ToListAsync(cancellationToken);
            totalTaxableLabor = laborLines.Sum(x => x.CreditIQD - x.DebitIQD);
        }

        return new TaxAssessmentDto(totalTaxableLabor, calculatedVAT);
    }
}
