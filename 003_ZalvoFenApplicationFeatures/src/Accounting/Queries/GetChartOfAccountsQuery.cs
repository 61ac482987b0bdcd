/*
 * Defines a MediatR request that returns the chart of accounts as a list of ChartOfAccountDto.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetChartOfAccountsQuery : IRequest<List<ChartOfAccountDto>>
{
    public bool ShowHidden { get; set; } = false;
    /// <summary>
    /// On by default, unlike ShowHidden; callers must set it to false to turn it off.
    /// </summary>
    public bool IncludeBalances { get; set; } = true;
}
