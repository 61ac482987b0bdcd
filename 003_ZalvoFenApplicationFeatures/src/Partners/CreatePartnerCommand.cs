/*
 * MediatR request carrying a new partner's name, phone and ownership share, answered with a Guid;
 * capital balance defaults to zero when omitted.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Partners;

public record CreatePartnerCommand(
    string FullName,
    string Phone,
    decimal OwnershipPercentage,
    decimal CapitalBalance = 0) : IRequest<Guid>;
