/*
 * MediatR request with a supplier's name and optional contact details, answered by a Guid.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record CreateSupplierCommand(
    string Name,
    string? Phone,
    string? Address) : IRequest<Guid>;
