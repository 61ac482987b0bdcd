/*
 * Declares the inventory-audit stock-sync contract and the reasons an audit completion can be
 * blocked. ApplyAsync and RestoreTrayShortageAsync each take a byte-array revision and an operator
 * id. ReadTrayShortagesAsync lists the tray shortages that RestoreTrayShortageAsync restores by
 * audit line id.
 */
using FluentValidation;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public enum InventoryAuditCompletionBlockReason
{
    SessionNotOpen,
    ApprovalInProgress,
    StockChangedSinceSnapshot,
    CountNeedsReview,
    VarianceRequiresBaseline,
    SnapshotBaselineIncomplete,
    StaleSessionInScreen,
    ApprovalRulesNotEnabled,
    InvalidAuthorization,
    Unavailable
}

public interface IInventoryAuditStockSyncService
{
    Task<InventoryAuditStockSyncReceipt> ApplyAsync(
        Guid sessionId,
        byte[] revision,
        Guid operatorId,
        string archive,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<InventoryAuditTrayShortage>> ReadTrayShortagesAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Pieces and weight to restore are both optional and default to null; the call returns an int.
    /// </summary>
    Task<int> RestoreTrayShortageAsync(
        Guid auditLineId,
        byte[] revision,
        Guid operatorId,
        int? piecesToRestore = null,
        decimal? weightToRestore = null,
        CancellationToken cancellationToken = default);
}
