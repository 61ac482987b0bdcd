/*
 * MediatR request whose handler returns one SupplierDto for the given Guid Id.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record GetSupplierByIdQuery(Guid Id) : IRequest<SupplierDto>;
