/*
 * Carries one purchase invoice Id as a MediatR request whose response is Unit, so the caller gets
 * back no value.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Purchases;

public record DeletePurchaseInvoiceCommand(Guid Id) : IRequest<Unit>;
