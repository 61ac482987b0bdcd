/*
 * Returns one page of journal entries dated within a window, and only admins may ask for it. The
 * handler checks the caller's role first. It then builds a query over entries with their lines and
 * each line's account loaded, and narrows it to the date range. The total is counted before
 * paging, so it covers every match and not just one page. The page is fetched newest first, and
 * each entry is mapped to a DTO whose per-currency debit and credit totals are summed from its own
 * lines.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetJournalEntriesQuery : IRequest<PagedResult<JournalEntryDto>>
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 100;
}

public class JournalEntryDto
{
    public Guid Id { get; set; }
    public string EntryNumber { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal TotalDebitIQD { get; set; }
    public decimal TotalCreditIQD { get; set; }
    public decimal TotalDebitUSD { get; set; }
    public decimal TotalCreditUSD { get; set; }
    public decimal TotalDebitGold { get; set; }
    public decimal TotalCreditGold { get; set; }
    public List<JournalEntryLineDto> Lines { get; set; } = new();
}

public class JournalEntryLineDto
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal DebitIQD { get; set; }
    public decimal CreditIQD { get; set; }
    public decimal DebitUSD { get; set; }
    public decimal CreditUSD { get; set; }
    public decimal DebitGold { get; set; }
    public decimal CreditGold { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class GetJournalEntriesQueryHandler : IRequestHandler<GetJournalEntriesQuery, PagedResult<JournalEntryDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public GetJournalEntriesQueryHandler(IUnitOfWork unitOfWork, Common.Interfaces.IAuthorizationService auth) { _unitOfWork = unitOfWork; _auth = auth; }

    public async Task<PagedResult<JournalEntryDto>> Handle(GetJournalEntriesQuery request, CancellationToken cancellationToken)
    {
        // The role check comes before any database access, so it gates the whole query.
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        var query = _unitOfWork.Repository<JournalEntry>().Query()
            .Include(x => x.Lines).ThenInclude(l => l.Account)
            .AsQueryable();

        // A missing FromDate defaults to 30 days before the current UTC time, and a missing ToDate
        // defaults to that current time. Both bounds are inclusive and compare full date-times, so
        // a ToDate at midnight leaves out entries later that same day.
        var fromDate = request.FromDate ?? DateTime.UtcNow.AddDays(-30);
        var toDate = request.ToDate ?? DateTime.UtcNow;
        query = query.Where(x => x.EntryDate >= fromDate && x.EntryDate <= toDate);

        // Counted on the filtered query before Skip/Take, so this is the number of all matching
        // entries, which the pager needs.
        var totalCount = await query.CountAsync(cancellationToken);
        // With page 3 and size 100, this skips 200 rows and returns rows 201 to 300 in descending
        // date order.
        var entries = await query
            .OrderByDescending(x => x.EntryDate)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(cancellationToken);

        // Totals are summed in memory from the loaded lines. An entry with no lines gets zero for
        // every total and an empty Lines list. The line mapping reads l.Account, which the
        // ThenInclude above loads.
        var dtos = entries.Select(e => new JournalEntryDto
        {
            Id = e.Id,
            EntryNumber = e.EntryNumber,
            EntryDate = e.EntryDate,
            ReferenceNumber = e.ReferenceNumber,
            Source = e.Source,
            Description = e.Description,
            TotalDebitIQD = e.Lines.Sum(l => l.DebitIQD),
            TotalCreditIQD = e.Lines.Sum(l => l.CreditIQD),
            TotalDebitUSD = e.Lines.Sum(l => l.DebitUSD),
            TotalCreditUSD = e.Lines.Sum(l => l.CreditUSD),
            TotalDebitGold = e.Lines.Sum(l => l.DebitGold),
            TotalCreditGold = e.Lines.Sum(l => l.CreditGold),
            Lines = e.Lines.Select(l => new JournalEntryLineDto
            {
                AccountCode = l.Account.AccountCode,
                AccountName = l.Account.AccountName,
                DebitIQD = l.DebitIQD,
                CreditIQD = l.CreditIQD,
                DebitUSD = l.DebitUSD,
                CreditUSD = l.CreditUSD,
                DebitGold = l.DebitGold,
                CreditGold = l.CreditGold,
                Description = l.Description
            }).ToList()
        }).ToList();

        // Page number and size are passed back as the caller sent them.
        return new PagedResult<JournalEntryDto>(dtos, totalCount, request.PageNumber, request.PageSize);
    }
}
