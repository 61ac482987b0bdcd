/*
 * Declares a MediatR command that identifies a trade-in receipt by Id.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Sales;

public record DeleteTradeInReceiptCommand(Guid Id) : IRequest<Unit>;
