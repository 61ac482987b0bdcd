/*
 * A MediatR request whose handler returns a BalanceSheetDto, with an optional as-of date.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetBalanceSheetQuery : IRequest<BalanceSheetDto>
{
    public DateTime? AsOfDate { get; set; }
}
