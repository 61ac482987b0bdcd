using System;
using System.Collections.Generic;
using MediatR;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// Row for one open audit session. Optional fields default to the values an older session carries:
/// snapshot version 1, no change-tracking baseline and no archived differences, so
/// IsTrustedForResume is false unless all are set.
/// </summary>
public sealed record OpenInventoryAudit(
    Guid SessionId,
    string SessionNumber,
    DateTime StartDate,
    int ExpectedPieces,
    int ScannedPieces,
    InventoryAuditSessionStatus Status,
    byte[]? RowVersion = null,
    bool IsMatchedForApproval = false,
    // إصدار اللقطة في الجلسة (افتراض الحقل لقيمة قديمة).
    int SnapshotVersion = 1,
    // هل مرآة change-tracking مكتملة (baseline + tick scan) -- false = baseline قديم.
    bool HasChangeTrackingBaseline = false,
    // هل الجلسة حاملة لمجموعة فروقات مقوّمة مؤرشفة (نتيجة محفوظة) --
    // تُميّز جلسة الكتالوج الموحّد المكتملة (جُمّدت نتيجتُها) عن جلسة قديمة مغلقة بلا نتيجة.
    bool HasArchivedDifferences = false)
{
    // أهل للاستئناف (فحص/اعتماد) فقط إن كانت جديدة المسار + baseline مكتملة.
    public bool IsTrustedForResume =>
        Status == InventoryAuditSessionStatus.InProgress &&
        SnapshotVersion >= 2 &&
        HasChangeTrackingBaseline;

    public string DisplayLabel
    {
        get
        {
            // An Approved session gets a suffix only when it holds archived differences. An
            // Approved session without them, or any Pending one, falls to the empty suffix.
            var statusSuffix = Status switch
            {
                InventoryAuditSessionStatus.Cancelled => " — مغلق دون اعتماد",
                InventoryAuditSessionStatus.PendingSettlement => " — مكتمل مع فروقات — بانتظار التسوية",
                // جلسة موحّدة مكتملة = جُمّدت نتيجتُها (فروقات مقوّمة مؤرشفة).
                InventoryAuditSessionStatus.Completed when HasArchivedDifferences => " — مكتمل — نتيجة محفوظة",
                _ => ""
            };
            // Example: "A-17 — 2024/03/05 14:30 — مغلق دون اعتماد".
            return $"{SessionNumber} — {StartDate:yyyy/MM/dd HH:mm}{statusSuffix}";
        }
    }
}

public sealed record GetOpenInventoryAuditsQuery : IRequest<IReadOnlyList<OpenInventoryAudit>>;
