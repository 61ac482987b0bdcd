/*
 * MediatR request naming an audit session and one of its lines, answered with a GoldItem.
 */
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record GetFoundInventoryAuditItemQuery(
    Guid SessionId,
    Guid AuditLineId) : IRequest<GoldItem>;
