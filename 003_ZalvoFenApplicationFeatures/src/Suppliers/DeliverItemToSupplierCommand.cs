/*
 * A MediatR request naming a supplier and an item barcode; its handler replies with a bool.
 */
using ZalvoFen.Application;
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record DeliverItemToSupplierCommand(Guid SupplierId, string Barcode) : IRequest<bool>;
