/*
 * Computes two MediatR reports that each check for the owner role before any query. The zakat
 * report converts held gold to 24k-equivalent grams, tests that weight against a configured gram
 * threshold, adds a non-negative cash balance and applies the rate. The tax report nets VAT and
 * labor-revenue journal lines inside a date window. Both read only through the unit of work's
 * repositories.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Reports;

public record TaxAssessmentDto(decimal TotalTaxableLabor, decimal CalculatedVAT);

public record GetZakatAssessmentQuery(decimal Live24kPrice) : IRequest<ZakatAssessmentDto>;
public record GetTaxAssessmentQuery(DateTime StartDate, DateTime EndDate) : IRequest<TaxAssessmentDto>;

public class TaxZakatHandlers : IRequestHandler<GetZakatAssessmentQuery, ZakatAssessmentDto>,
                                 IRequestHandler<GetTaxAssessmentQuery, TaxAssessmentDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public TaxZakatHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<ZakatAssessmentDto> Handle(GetZakatAssessmentQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Owner);

        // Only these three location statuses count as held gold; items with any other status add
        // nothing to the weight.
        var items = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == ZalvoFen.Domain.Enums.GoldLocationStatus.InStock || 
                        x.LocationStatus == ZalvoFen.Domain.Enums.GoldLocationStatus.InHandMold || 
                        x.LocationStatus == ZalvoFen.Domain.Enums.GoldLocationStatus.BankVirtual)
            .ToListAsync(cancellationToken);

        // Each item's net weight is scaled by its resolved purity to grams of 24k gold; an empty
        // list sums to 0, which fails any positive threshold.
        var total24kEquivalentWeight = items.Sum(x => GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)));
        
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
        // Falls back to 85 grams when there is no configuration row or its value is null; only the
        // first row returned is read.
        var nisabThreshold = config?.ZakatNisabGrams ?? 85m;
        // Only gold weight decides the threshold; cash is added to the value later but never helps
        // reach it.
        bool isNisabReached = total24kEquivalentWeight >= nisabThreshold;

        var cashAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == "1100", cancellationToken);
        // The balance of the account with code 1100 is debits minus credits over all its lines,
        // with no date filter, summed in memory; a missing account gives 0.
        var totalCashBalanceIqd = cashAccount != null ? 
            (await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => x.AccountId == cashAccount.Id)
                .ToListAsync(cancellationToken))
                .Sum(x => x.DebitIQD - x.CreditIQD) : 0m;
        
        // A net credit balance is clamped so it can't shrink the zakat base.
        if (totalCashBalanceIqd < 0m) totalCashBalanceIqd = 0m;

        decimal zakatPayableIqd = 0m;
        // A zero or negative price yields no zakat even above the threshold. Example: 100 g at
        // 100,000 IQD plus 1,000,000 IQD cash gives 11,000,000, times 0.025 = 275,000.
        if (isNisabReached && request.Live24kPrice > 0m)
        {
            var totalValue24kIqd = (total24kEquivalentWeight * request.Live24kPrice) + totalCashBalanceIqd;
            zakatPayableIqd = totalValue24kIqd * 0.025m; // 2.5% factor
        }

        return new ZakatAssessmentDto(
            total24kEquivalentWeight,
            totalCashBalanceIqd,
            isNisabReached,
            zakatPayableIqd
        );
    }

    public async Task<TaxAssessmentDto> Handle(GetTaxAssessmentQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Owner);

        var vatAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == "2200", cancellationToken);

        var laborRevAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == "4200", cancellationToken);

        decimal calculatedVAT = 0m;
        if (vatAccount != null)
        {
            // Both date bounds are inclusive on the entry's creation time, so an entry stamped
            // exactly at EndDate counts.
            var vatLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == vatAccount.Id && 
                            x.JournalEntry.CreatedAt >= request.StartDate && 
                            x.JournalEntry.CreatedAt <= request.EndDate)
                .ToListAsync(cancellationToken);
            // Credits add and debits subtract; when the account is missing the result stays 0.
            calculatedVAT = vatLines.Sum(x => x.CreditIQD - x.DebitIQD);
        }

        decimal totalTaxableLabor = 0m;
        if (laborRevAccount != null)
        {
            var laborLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == laborRevAccount.Id && 
                            x.JournalEntry.CreatedAt >= request.StartDate && 
                            x.JournalEntry.CreatedAt <= request.EndDate)
                .ToListAsync(cancellationToken);
            totalTaxableLabor = laborLines.Sum(x => x.CreditIQD - x.DebitIQD);
        }

        return new TaxAssessmentDto(totalTaxableLabor, calculatedVAT);
    }
}
