using System.Collections.Generic;
using System.Windows;
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Wpf.Services;

/// <summary>Modal summary of shortages/surpluses before posting supervisor-approved inventory settlement JEs.</summary>
public interface IInventoryAuditSettlementConfirmationPrompt
{
    /// <returns>Optional note embedded with the approval justification; empty when none.</returns>
    string? RequestConfirmation(Window? owner, IReadOnlyList<InventoryAuditDifferenceRow> shortages);
}
