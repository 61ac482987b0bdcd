/*
 * MediatR command carrying session and item ids and a Force flag that defaults to false; replies
 * with a bool.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record ReleaseItemCommand(Guid SessionId, Guid ItemId, bool Force = false) : IRequest<bool>;
