// PENDING (issue 8): placeholder until the real implementation lands.
using System.Windows;

namespace ZalvoFen.Wpf.Services;

public interface IInventoryAuditClosePrompt
{
    bool ConfirmLeave(Window? owner);
    bool ConfirmStockUpdate(Window? owner, string message);
}
