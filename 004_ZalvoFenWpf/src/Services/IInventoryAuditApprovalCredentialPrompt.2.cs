/*
 * Inventory audit prompts: one asks for approval credentials and the other confirms a settlement
 * given shortage rows. Both take an optional owner window and return nullable results.
 */
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Wpf.Services;

public interface IInventoryAuditApprovalCredentialPrompt
{
    InventoryAuditApprovalCredentials? RequestCredentials(System.Windows.Window? owner);
}

public interface IInventoryAuditSettlementConfirmationPrompt
{
    string? RequestConfirmation(
        System.Windows.Window? owner,
        System.Collections.Generic.IReadOnlyList<InventoryAuditDifferenceRow> shortages);
}
