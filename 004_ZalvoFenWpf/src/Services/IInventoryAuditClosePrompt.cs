using System.Windows;

namespace ZalvoFen.Wpf.Services;

/// <summary>Yes/No questions asked before leaving an open audit and before it changes the stock.</summary>
public interface IInventoryAuditClosePrompt
{
    bool ConfirmLeave(Window? owner);
    bool ConfirmStockUpdate(Window? owner, string message);
}
