// PENDING (issue 8): placeholder until the real implementation lands.
using System.Windows;

namespace ZalvoFen.Wpf.Services;

public sealed class InventoryAuditClosePrompt : IInventoryAuditClosePrompt
{
    public bool ConfirmLeave(Window? owner) => throw new NotImplementedException("issue 8");
    public bool ConfirmStockUpdate(Window? owner, string message) => throw new NotImplementedException("issue 8");
}
