/*
 * Window code-behind that converts thumb drags, page clicks and key presses into calls on the
 * designer view model. Drag distances are changed from WPF device-independent units to millimetres
 * first. A drag selects its element when it starts, moves or resizes it on each delta, and snaps
 * it when it completes. Closing asks whether to save while the model reports unsaved changes.
 */
using ZalvoFen.Wpf.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace ZalvoFen.Wpf.Views;

/// <summary>مصمم الفاتورة المرئي — نافذة
/// تربط أحداث السحب/التثبيت/المفاتيح بنموذج العرض VisualInvoiceDesignerViewModel.</summary>
public partial class VisualInvoiceDesignerView : Window
{
    /// <summary>
    /// 96 DIPs per inch divided by 25.4 mm per inch; for example, a 37.8-DIP drag becomes a 10 mm
    /// change.
    /// </summary>
    private const double DipsPerMm = 3.7795275590551185;

    /// <summary>
    /// The cast assumes DataContext is still the view model set in the constructor.
    /// </summary>
    private VisualInvoiceDesignerViewModel ViewModel => (VisualInvoiceDesignerViewModel)DataContext;

    public VisualInvoiceDesignerView(string? storeName = null, string? invoiceNote = null,
        string? cashierName = null, string? phone = null, string? address = null, string? logoBase64 = null)
    {
        InitializeComponent();
        DataContext = new VisualInvoiceDesignerViewModel(storeName, invoiceNote, cashierName, phone, address, logoBase64);
    }

    /// <summary>
    /// Yields null when the sender is not a FrameworkElement or its DataContext is another type, so
    /// the handlers do nothing.
    /// </summary>
    private static DesignerElementViewModel? ElementOf(object sender) => (sender as FrameworkElement)?.DataContext as DesignerElementViewModel;

    private void MoveThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => ViewModel.Select(ElementOf(sender));

    private void MoveThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (ElementOf(sender) is { } el) ViewModel.Move(el, e.HorizontalChange / DipsPerMm, e.VerticalChange / DipsPerMm);
    }

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (ElementOf(sender) is { } el) ViewModel.Resize(el, e.HorizontalChange / DipsPerMm, e.VerticalChange / DipsPerMm);
    }

    private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (ElementOf(sender) is { } el) ViewModel.Snap(el);
    }

    private void PageSurface_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Deselects only when the click hits the page surface itself or an image, not a designer
        // element.
        if (e.OriginalSource == sender || e.OriginalSource is System.Windows.Controls.Image)
            ViewModel.Select(null);
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var el = ViewModel.SelectedElement;
        // Returns early while a TextBox has focus, so the arrow keys still move the text cursor.
        if (el is null || System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
        // Steps are in millimetres, like drag moves: 0.5 normally, or 5 with Shift held.
        double step = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? 5.0 : 0.5;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Left:  ViewModel.Move(el, -step, 0); break;
            case System.Windows.Input.Key.Right: ViewModel.Move(el, step, 0); break;
            case System.Windows.Input.Key.Up:    ViewModel.Move(el, 0, -step); break;
            case System.Windows.Input.Key.Down:  ViewModel.Move(el, 0, step); break;
            case System.Windows.Input.Key.Escape:    ViewModel.Select(null); break;
            // Other keys return without setting Handled, so they keep their normal routing.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (ViewModel.IsDirty)
        {
            var r = System.Windows.MessageBox.Show("لديك تغييرات غير محفوظة. هل تريد حفظ التصميم قبل الإغلاق؟", "مصمم الفواتير",
                System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
            if (r == System.Windows.MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (r == System.Windows.MessageBoxResult.Yes)
            {
                ViewModel.SaveCommand.Execute(null);
                // If saving leaves the model dirty, the close is cancelled so the changes are not
                // lost.
                if (ViewModel.IsDirty) { e.Cancel = true; return; }
            }
        }
        base.OnClosing(e);
    }
}
