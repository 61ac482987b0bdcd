/*
 * Request record that asks MediatR for audit item info by session and barcode.
 */
using MediatR;
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Application.Features.InventoryAudit.Queries;

public sealed record GetAuditItemInfoQuery(Guid SessionId, string Barcode) : IRequest<AuditItemInfo?>;
