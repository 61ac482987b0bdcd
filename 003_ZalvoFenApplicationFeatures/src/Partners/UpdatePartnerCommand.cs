/*
 * MediatR request carrying a partner Id with a new name, phone and ownership share, answered with
 * a bool; capital balance is not among its fields.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Partners;

public record UpdatePartnerCommand(
    Guid Id,
    string FullName,
    string Phone,
    decimal OwnershipPercentage) : IRequest<bool>;
