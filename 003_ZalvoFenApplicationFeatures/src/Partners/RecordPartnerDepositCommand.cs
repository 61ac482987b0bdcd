/*
 * MediatR request carrying a deposit amount for the partner with the given Id, with optional
 * notes, answered with a bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Partners;

public record RecordPartnerDepositCommand(
    Guid PartnerId,
    decimal AmountIQD,
    string? Notes) : IRequest<bool>;
