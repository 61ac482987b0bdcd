/*
 * Domain enumerations with explicit numbers, so stored integers keep their meaning if members are
 * reordered.
 */
namespace ZalvoFen.Domain.Enums;

public enum UserRole
{
    Admin = 0,
    Cashier = 1,
    VaultManager = 2,
    WorkshopManager = 3,
    Accountant = 4
}

/// <summary>
/// Repeats the first four UserRole members with the same numbers, but has no Accountant.
/// </summary>
public enum JobRole
{
    Admin = 0,
    Cashier = 1,
    VaultManager = 2,
    WorkshopManager = 3
}

public enum LocationStatus
{
    InVault = 0,
    InShowroom = 1,
    Reserved = 2,
    Sold = 3,
    Scrap = 4,
    Missing = 5,
    Archived = 6
}

public enum ManufacturingStatus
{
    Pending = 0,
    Casting = 1,
    Polishing = 2,
    StoneSetting = 3,
    QualityControl = 4,
    Completed = 5,
    Cancelled = 6
}

/// <summary>
/// Starts at 1, so the default value 0 matches no member.
/// </summary>
public enum AccountType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    Expense = 5
}

public enum InventoryAuditSessionStatus
{
    InProgress = 0,
    Completed = 1,
    Cancelled = 2,
    PendingSettlement = 3
}

public enum InvoicePaymentStatus
{
    Unpaid = 0,
    PartiallyPaid = 1,
    Paid = 2
}
