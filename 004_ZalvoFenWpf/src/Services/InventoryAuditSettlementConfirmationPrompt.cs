using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Builds and shows a modal dialog that lists the shortages to be written off with their book
/// value and asks for the settlement reason; the reason is returned, or null on cancel.
/// </summary>
public sealed class InventoryAuditSettlementConfirmationPrompt : IInventoryAuditSettlementConfirmationPrompt
{
    public string? RequestConfirmation(Window? owner, IReadOnlyList<InventoryAuditDifferenceRow> shortages)
    {
        var dialog = new Window { Title = "تأكيد تسوية نقص الجرد", Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, Owner = owner, FlowDirection = FlowDirection.RightToLeft, ShowInTaskbar = false };
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = "ستُشطب القطع التالية من المخزون ويُرحّل قيد خسارة الجرد بقيمتها الدفترية:", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var list = new StackPanel();
        foreach (var row in shortages)
            list.Children.Add(new TextBlock { Text = $"• {row.ProductName} — {row.Barcode} — {row.ExpectedWeight:N3} غ — {(row.ReviewValueIQD is { } value ? $"{value:N0} د.ع" : "القيمة غير متاحة")}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) });
        root.Children.Add(new ScrollViewer { Content = list, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(new TextBlock { Text = $"الإجمالي: {shortages.Count} قطعة، {shortages.Sum(x => x.ExpectedWeight):N3} غ، {shortages.Sum(x => x.ReviewValueIQD ?? 0):N0} د.ع", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        root.Children.Add(new TextBlock { Text = "سبب التسوية", Margin = new Thickness(0, 10, 0, 0) });
        // The reason is stored with the settlement (up to 150 characters).
        var reason = new TextBox { Margin = new Thickness(0, 5, 0, 12), MinHeight = 30, MaxLength = 150, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(reason);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var ok = new Button { Content = "تأكيد التسوية", IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 6, 0) };
        var cancel = new Button { Content = "إلغاء", IsCancel = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 6, 0) };
        // Closes only when a reason is written; otherwise the click does nothing and the dialog stays open.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(reason.Text)) dialog.DialogResult = true; };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); root.Children.Add(buttons); dialog.Content = root;
        reason.Focus();
        return dialog.ShowDialog() == true ? reason.Text.Trim() : null;
    }
}
