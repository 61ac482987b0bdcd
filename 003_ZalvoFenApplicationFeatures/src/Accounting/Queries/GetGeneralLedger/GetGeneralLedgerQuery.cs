/*
 * MediatR request for one account's ledger lines, with optional date bounds and a flag that
 * excludes deliveries.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetGeneralLedger;

public record GetGeneralLedgerQuery(
    Guid AccountId,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool ExcludeDeliveries = false
) : IRequest<Result<List<GeneralLedgerLineDto>>>;
