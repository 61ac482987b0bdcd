using System.Windows;

namespace ZalvoFen.Wpf.Services;

/// <summary>Modal prompt for manager credentials when inventory-audit differences require explicit supervisor approval.</summary>
public interface IInventoryAuditApprovalCredentialPrompt
{
    /// <summary>
    /// The result is nullable, so callers must handle the case where no credentials come back.
    /// </summary>
    InventoryAuditApprovalCredentials? RequestCredentials(Window? owner);
}
