/*
 * Immutable read model carrying one audit log row to callers.
 */
namespace ZalvoFen.Application.Features.SystemAdmin;

public record AuditLogDto(
    Guid Id,
    string UserId,
    string TableName,
    string ActionType,
    string OldValues,
    string NewValues,
    DateTime CreatedAt);
