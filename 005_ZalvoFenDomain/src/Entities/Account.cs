/*
 * An account record identified by a code and a name, with a type and system and active flags;
 * ParentAccountId optionally points at another account.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

public class Account : BaseEntity
{
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public AccountType Type { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Description { get; set; }
    public Guid? ParentAccountId { get; set; }
}
