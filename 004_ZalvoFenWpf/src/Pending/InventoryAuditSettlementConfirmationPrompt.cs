// PENDING (issue 8): placeholder until the real implementation lands.
using System.Windows;
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Wpf.Services;

public sealed class InventoryAuditSettlementConfirmationPrompt : IInventoryAuditSettlementConfirmationPrompt
{
    public string? RequestConfirmation(Window owner, IReadOnlyList<InventoryAuditDifferenceRow> shortages)
        => throw new NotImplementedException("issue 8");
}
