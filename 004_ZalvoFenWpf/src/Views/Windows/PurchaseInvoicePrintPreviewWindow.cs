/*
 * Shows a purchase invoice in a print-preview window with an A4 page view and an 80 mm
 * thermal-receipt view, and sends the selected one to a printer. The constructor asks
 * PurchaseInvoiceRenderer for both renderings once and builds the toolbar and viewers in code.
 * SwitchMode, AdjustZoom and UpdateZoomDisplay share one zoom factor and the mode flag; the flag
 * decides which viewer is shown, which one a zoom step changes, and which path ExecutePrint takes.
 * A successful print closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views.Windows;

public sealed class PurchaseInvoicePrintPreviewWindow : Window
{
    private readonly PurchaseInvoiceDto _invoice;
    private readonly SystemSettingsDto _settings;
    /// <summary>
    /// Both renderings are built once in the constructor, and the same instances serve the
    /// on-screen preview and printing.
    /// </summary>
    private readonly FlowDocument _a4Document;
    private readonly FrameworkElement _thermalVisual;

    private readonly FlowDocumentScrollViewer _a4Viewer;
    private readonly ScrollViewer _thermalViewer;
    /// <summary>
    /// Applied to the paper border rather than to the thermal visual itself, so zooming the preview
    /// never changes the printed size.
    /// </summary>
    private readonly ScaleTransform _thermalScaleTransform;
    private readonly Button _btnModeA4;
    private readonly Button _btnModeThermal;
    private readonly TextBlock _txtZoomLevel;

    /// <summary>
    /// False means A4. It selects which viewer a zoom step changes and which print path runs.
    /// </summary>
    private bool _isThermalMode;
    /// <summary>
    /// One factor shared by both modes, where 1.0 means 100%. AdjustZoom keeps it between 0.5 and
    /// 2.0, and SwitchMode copies it into whichever viewer becomes visible.
    /// </summary>
    private double _zoomFactor = 1.0;

    public PurchaseInvoicePrintPreviewWindow(PurchaseInvoiceDto invoice, SystemSettingsDto settings)
    {
        // Only the invoice is checked for null. Settings are passed unchanged to the renderer.
        _invoice = invoice ?? throw new ArgumentNullException(nameof(invoice));
        _settings = settings;

        Title = "معاينة طباعة فاتورة المشتريات — " + invoice.InvoiceNumber;
        Width = 980;
        Height = 850;
        MinWidth = 750;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        Background = (Brush)new BrushConverter().ConvertFrom("#0F172A")!;

        // Both renderings are created before any control is built, because the viewers below take
        // them as their content.
        _a4Document = PurchaseInvoiceRenderer.CreateA4FlowDocument(_invoice, _settings);
        _thermalVisual = PurchaseInvoiceRenderer.CreateThermalVisual(_invoice, _settings);

        Grid root = new Grid();
        // Row 0 is a fixed 60-pixel toolbar and row 1 takes all remaining height for the preview.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Border toolbar = new Border
        {
            Background = (Brush)new BrushConverter().ConvertFrom("#1E293B")!,
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#334155")!,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 8, 16, 8)
        };

        Grid toolbarGrid = new Grid();
        // Five columns: invoice info, a star spacer, then mode buttons, zoom controls and actions.
        // Under RightToLeft the info sits at the right edge and the spacer pushes the rest to the
        // left.
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        StackPanel infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        infoStack.Children.Add(new TextBlock
        {
            Text = "فاتورة: " + invoice.InvoiceNumber + "  |  المورد: " + invoice.SupplierName,
            FontWeight = FontWeights.Bold,
            FontSize = 13.5,
            Foreground = Brushes.White
        });

        // Any deal type other than "Cash", compared case-insensitively, is shown with the
        // gold-account label, including a null or empty value.
        string typeName = string.Equals(invoice.DealType, "Cash", StringComparison.OrdinalIgnoreCase) ? "شراء نقدي" : "شراء على حساب الذهب";
        infoStack.Children.Add(new TextBlock
        {
            Text = $"نوع التعامل: {typeName}  •  إجمالي الوزن: {invoice.TotalWeight:N3} غ  •  العملة: {invoice.InvoiceCurrency}",
            FontSize = 11.0,
            Foreground = (Brush)new BrushConverter().ConvertFrom("#94A3B8")!,
            Margin = new Thickness(0, 2, 0, 0)
        });

        Grid.SetColumn(infoStack, 0);
        toolbarGrid.Children.Add(infoStack);

        StackPanel modeStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        _btnModeA4 = new Button
        {
            Content = "📄 قياس A4",
            FontWeight = FontWeights.SemiBold,
            FontSize = 11.5,
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = (Brush)new BrushConverter().ConvertFrom("#D4AF37")!,
            Foreground = (Brush)new BrushConverter().ConvertFrom("#0F172A")!,
            BorderThickness = new Thickness(0)
        };
        // The A4 button starts highlighted because the A4 viewer is the one visible at startup.
        _btnModeA4.Click += (_, _) => SwitchMode(false);

        _btnModeThermal = new Button
        {
            Content = "🧾 حراري 80mm",
            FontWeight = FontWeights.SemiBold,
            FontSize = 11.5,
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = (Brush)new BrushConverter().ConvertFrom("#334155")!,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0)
        };
        _btnModeThermal.Click += (_, _) => SwitchMode(true);

        modeStack.Children.Add(_btnModeA4);
        modeStack.Children.Add(_btnModeThermal);
        Grid.SetColumn(modeStack, 2);
        toolbarGrid.Children.Add(modeStack);

        StackPanel zoomStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 16, 0) };
        Button btnZoomOut = new Button
        {
            Content = " ➖ ",
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(8, 5, 8, 5),
            Background = (Brush)new BrushConverter().ConvertFrom("#334155")!,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Each step is 15 percentage points. From 100%, four presses give 85, 70, 55, and then 40,
        // which is clamped to 50.
        btnZoomOut.Click += (_, _) => AdjustZoom(-0.15);

        _txtZoomLevel = new TextBlock
        {
            Text = "100%",
            Foreground = Brushes.White,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Width = 46,
            Margin = new Thickness(4, 0, 4, 0)
        };

        Button btnZoomIn = new Button
        {
            Content = " ➕ ",
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(8, 5, 8, 5),
            Background = (Brush)new BrushConverter().ConvertFrom("#334155")!,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        btnZoomIn.Click += (_, _) => AdjustZoom(0.15);

        zoomStack.Children.Add(btnZoomOut);
        zoomStack.Children.Add(_txtZoomLevel);
        zoomStack.Children.Add(btnZoomIn);
        Grid.SetColumn(zoomStack, 3);
        toolbarGrid.Children.Add(zoomStack);

        StackPanel actionsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Button btnPrint = new Button
        {
            Content = "🖨️ طباعة الفاتورة",
            FontWeight = FontWeights.Bold,
            FontSize = 12.5,
            Padding = new Thickness(16, 7, 16, 7),
            Background = (Brush)new BrushConverter().ConvertFrom("#D4AF37")!,
            Foreground = (Brush)new BrushConverter().ConvertFrom("#0F172A")!,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0)
        };
        btnPrint.Click += (_, _) => ExecutePrint();

        Button btnClose = new Button
        {
            Content = "إغلاق",
            FontSize = 12.0,
            Padding = new Thickness(12, 7, 12, 7),
            Background = (Brush)new BrushConverter().ConvertFrom("#475569")!,
            Foreground = Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0)
        };
        btnClose.Click += (_, _) => Close();

        actionsStack.Children.Add(btnPrint);
        actionsStack.Children.Add(btnClose);
        Grid.SetColumn(actionsStack, 4);
        toolbarGrid.Children.Add(actionsStack);

        toolbar.Child = toolbarGrid;
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        Grid contentGrid = new Grid { Background = (Brush)new BrushConverter().ConvertFrom("#0F172A")! };

        // Zoom is in percent, so 100 corresponds to the starting factor of 1.0.
        _a4Viewer = new FlowDocumentScrollViewer
        {
            Document = _a4Document,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false,
            Background = (Brush)new BrushConverter().ConvertFrom("#1E293B")!,
            Zoom = 100.0,
            Visibility = Visibility.Visible
        };
        contentGrid.Children.Add(_a4Viewer);

        _thermalScaleTransform = new ScaleTransform(1.0, 1.0);
        // The 285-pixel width matches the width ExecutePrint measures the thermal visual at.
        // LayoutTransform, unlike a render transform, lets the scroll viewer's extent grow with
        // the zoom so the enlarged receipt can be scrolled.
        Border paperBorder = new Border
        {
            Width = 285,
            Background = Brushes.White,
            Margin = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 15, ShadowDepth = 2, Opacity = 0.5 },
            LayoutTransform = _thermalScaleTransform,
            Child = _thermalVisual
        };

        // Starts collapsed. Both viewers occupy the same grid cell and SwitchMode toggles which
        // one is visible.
        _thermalViewer = new ScrollViewer
        {
            Content = paperBorder,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)new BrushConverter().ConvertFrom("#1E293B")!,
            Visibility = Visibility.Collapsed
        };
        contentGrid.Children.Add(_thermalViewer);

        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        Content = root;
    }

    /// <summary>
    /// Swaps the button highlight colours and the viewer visibility, then reapplies the shared zoom
    /// to both viewers. AdjustZoom updates only the visible viewer, so the hidden one may hold a
    /// stale value until this runs.
    /// </summary>
    private void SwitchMode(bool isThermal)
    {
        _isThermalMode = isThermal;
        if (_isThermalMode)
        {
            _btnModeThermal.Background = (Brush)new BrushConverter().ConvertFrom("#D4AF37")!;
            _btnModeThermal.Foreground = (Brush)new BrushConverter().ConvertFrom("#0F172A")!;
            _btnModeA4.Background = (Brush)new BrushConverter().ConvertFrom("#334155")!;
            _btnModeA4.Foreground = Brushes.White;
            _a4Viewer.Visibility = Visibility.Collapsed;
            _thermalViewer.Visibility = Visibility.Visible;
        }
        else
        {
            _btnModeA4.Background = (Brush)new BrushConverter().ConvertFrom("#D4AF37")!;
            _btnModeA4.Foreground = (Brush)new BrushConverter().ConvertFrom("#0F172A")!;
            _btnModeThermal.Background = (Brush)new BrushConverter().ConvertFrom("#334155")!;
            _btnModeThermal.Foreground = Brushes.White;
            _thermalViewer.Visibility = Visibility.Collapsed;
            _a4Viewer.Visibility = Visibility.Visible;
        }

        // Syncing both viewers here means a zoom set in one mode carries over after switching.
        _a4Viewer.Zoom = _zoomFactor * 100.0;
        _thermalScaleTransform.ScaleX = _zoomFactor;
        _thermalScaleTransform.ScaleY = _zoomFactor;

        UpdateZoomDisplay();
    }

    /// <summary>
    /// Clamps before applying. From 1.90, a +0.15 step gives 2.05, which is stored as 2.0, and
    /// further presses leave it there.
    /// </summary>
    private void AdjustZoom(double delta)
    {
        _zoomFactor = Math.Clamp(_zoomFactor + delta, 0.5, 2.0);
        if (!_isThermalMode)
        {
            _a4Viewer.Zoom = _zoomFactor * 100.0;
        }
        else
        {
            _thermalScaleTransform.ScaleX = _zoomFactor;
            _thermalScaleTransform.ScaleY = _zoomFactor;
        }
        UpdateZoomDisplay();
    }

    private void UpdateZoomDisplay()
    {
        // Rounding hides floating-point drift: 1.0 − 0.15 gives a factor a hair off 0.85, which
        // still displays as "85%".
        _txtZoomLevel.Text = $"{Math.Round(_zoomFactor * 100)}%";
    }

    private void ExecutePrint()
    {
        try
        {
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            // ShowDialog returns a nullable bool, so both a cancel (false) and null end the print
            // with no message.
            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            if (!_isThermalMode)
            {
                // Paper size and orientation are each set in their own try block, so a printer
                // that refuses one setting still gets the document with its defaults.
                try
                {
                    printDialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                }
                catch
                {
                }
                try
                {
                    printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                }
                catch
                {
                }

                // Prints through the document's own paginator, so page breaks follow the printer's
                // page rather than the preview zoom.
                DocumentPaginator paginator = ((IDocumentPaginatorSource)_a4Document).DocumentPaginator;
                printDialog.PrintDocument(paginator, "PurchaseInvoice_" + _invoice.InvoiceNumber);
            }
            else
            {
                // Measured at a width of 285 with unbounded height so the receipt takes its full
                // natural length. It is then arranged at the origin at that size before
                // PrintVisual captures it.
                _thermalVisual.Measure(new Size(285, double.PositiveInfinity));
                _thermalVisual.Arrange(new Rect(new Point(0, 0), _thermalVisual.DesiredSize));
                _thermalVisual.UpdateLayout();
                printDialog.PrintVisual(_thermalVisual, "PurchaseInvoice_Thermal_" + _invoice.InvoiceNumber);
            }

            // Reached only after the print call returns. The window then closes, while a cancelled
            // dialog leaves it open.
            MessageBox.Show("تم إرسال الفاتورة إلى الطابعة بنجاح.", "تمت الطباعة", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            // Any failure in the dialog, ticket or print calls lands here. The window stays open
            // so the user can retry or switch mode.
            MessageBox.Show("حدث خطأ أثناء الطباعة:\n" + ex.Message, "خطأ في الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
