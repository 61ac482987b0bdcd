/*
 * MediatR command carrying session and item ids with a quantity and a weight; replies with a bool.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record ReserveItemCommand(Guid SessionId, Guid ItemId, int Quantity, decimal Weight) : IRequest<bool>;
