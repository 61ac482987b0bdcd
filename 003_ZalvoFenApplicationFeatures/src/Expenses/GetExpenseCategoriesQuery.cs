/*
 * Returns each distinct expense category that is neither null nor empty, as a flat list of strings
 * read without change tracking.
 */
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Expenses;

public record GetExpenseCategoriesQuery : IRequest<List<string>>;

public class GetExpenseCategoriesQueryHandler : IRequestHandler<GetExpenseCategoriesQuery, List<string>>
{
    private readonly IUnitOfWork _unitOfWork;

    public GetExpenseCategoriesQueryHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// The filter excludes null and empty values before the projection, so the null-forgiving
    /// Category! holds. There is no OrderBy, so the list comes back in whatever order the database
    /// produces.
    /// </summary>
    public async Task<List<string>> Handle(GetExpenseCategoriesQuery request, CancellationToken ct)
    {
        // Read-only query that projects just the Category column
        return await _unitOfWork.Repository<Expense>().Query()
            .AsNoTracking()
            .Where(x => x.Category != null && x.Category != "")
            .Select(x => x.Category!)
            .Distinct()
            .ToListAsync(ct);
    }
}
