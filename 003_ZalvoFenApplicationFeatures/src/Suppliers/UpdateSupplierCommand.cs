/*
 * MediatR request with a supplier's Id, name, phone and address, answered by a bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record UpdateSupplierCommand(
    Guid Id,
    string Name,
    string? Phone,
    string? Address) : IRequest<bool>;
