/*
 * Declares the query for one audit session's difference report, with a settlement-review flag that
 * defaults to false.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record GetInventoryAuditDifferencesQuery(Guid SessionId, bool ForSettlementReview = false) : IRequest<InventoryAuditDifferenceReport>;
