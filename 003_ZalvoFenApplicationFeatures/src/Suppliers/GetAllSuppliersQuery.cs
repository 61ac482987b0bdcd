/*
 * MediatR request whose handler returns a list of SupplierDto; SearchText is optional and defaults
 * to null.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record GetAllSuppliersQuery(string? SearchText = null) : IRequest<List<SupplierDto>>;
