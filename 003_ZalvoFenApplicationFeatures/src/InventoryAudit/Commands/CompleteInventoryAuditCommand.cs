/*
 * Carries the session id, its expected row version, the approving employee, and an SQL login whose
 * password is held as a SecureString.
 */
using System.Security;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public class CompleteInventoryAuditCommand : IRequest<bool>
{
    public Guid SessionId { get; set; }
    public byte[]? ExpectedSessionRowVersion { get; set; }
    public Guid ApproverEmployeeId { get; set; }
    public string ApprovalSqlLogin { get; set; } = string.Empty;
    public SecureString? ApprovalSqlPassword { get; set; }
}
