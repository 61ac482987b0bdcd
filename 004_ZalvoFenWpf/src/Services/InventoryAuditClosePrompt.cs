using System.Windows;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Right-to-left Yes/No message boxes; without an owner window the box is shown on its own.
/// </summary>
public sealed class InventoryAuditClosePrompt : IInventoryAuditClosePrompt
{
    /// <summary>The audit is saved and can be resumed, so leaving only needs a Yes.</summary>
    public bool ConfirmLeave(Window? owner)
        => Ask(owner, "الجرد محفوظ ويمكنك استئنافه لاحقاً. هل تريد المغادرة؟", "مغادرة الجرد", MessageBoxResult.Yes);

    /// <summary>The stock changes only on Yes; the default answer is No.</summary>
    public bool ConfirmStockUpdate(Window? owner, string message)
        => Ask(owner, message, "اعتماد الجرد وتحديث المخزون", MessageBoxResult.No);

    private static bool Ask(Window? owner, string message, string title, MessageBoxResult defaultResult)
    {
        const MessageBoxOptions rtl = MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
        return (owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, defaultResult, rtl)
            : MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, defaultResult, rtl))
            == MessageBoxResult.Yes;
    }
}
