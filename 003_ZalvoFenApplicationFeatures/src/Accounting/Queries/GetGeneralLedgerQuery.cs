/*
 * Carries the parameters for a general-ledger request: an account id plus optional entity,
 * date-range and gold-karat settings.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetGeneralLedgerQuery : IRequest<List<GeneralLedgerLineDto>>
{
    public Guid AccountId { get; set; }
    public Guid? EntityId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public int? GoldDisplayKarat { get; set; }
}
