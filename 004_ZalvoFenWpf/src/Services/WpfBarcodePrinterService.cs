/*
 * Prints barcode stickers for gold items. Printers whose name contains PDF or XPS get a WPF fixed
 * document; every other printer gets raw ZPL sent to the named queue. PrintTagsAsync runs on the
 * thread pool and switches to the UI dispatcher for the graphical route, because WPF controls and
 * PrintDialog need an STA thread that pool threads lack. Both routes size the sticker from the
 * same StickerLayout millimetres and print the same text from BuildDetailLines. BuildStickerVisual
 * converts millimetres to DIPs at 96 per inch, and BuildZpl converts them to dots at 8 per
 * millimetre. Errors are logged and returned as a false result with a message instead of being
 * thrown.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalvoFen.Wpf.Services;

public class WpfBarcodePrinterService : IBarcodePrinterService
{
    private readonly ILogger<WpfBarcodePrinterService> _logger;

    private const string ZplTemplate = "^XA\n^FO30,30^BCN,40,Y,N,N^FD{Barcode}^FS\n^XZ";

    public WpfBarcodePrinterService(ILogger<WpfBarcodePrinterService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A null layout falls back to StickerLayout.Default, and a blank printer name fails before
    /// anything prints. The raw route sends one label per item and stops at the first failed send,
    /// so earlier labels may already be printed when false comes back. With an empty items sequence
    /// the raw route sends nothing, while the graphical route prints one empty page.
    /// </summary>
    public async Task<(bool success, string message)> PrintTagsAsync(IEnumerable<GoldItemDto> items, string storeName, string? printerName, StickerLayout? layout = null)
    {
        layout ??= StickerLayout.Default;
        return await Task.Run(async () =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    return (false, "اسم الطابعة غير محدد في الإعدادات.");
                }

                // For built-in Windows PDF / XPS Writers (which don't support raw text)
                if (printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase) || 
                    printerName.Contains("XPS", StringComparison.OrdinalIgnoreCase))
                {
                    // Execute UI printing from the Dispatcher thread
                    return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
                    {
                        // Exceptions inside the dispatcher callback are caught here, so the outer
                        // catch only sees failures that happen outside it.
                        try
                        {
                            var dialog = new System.Windows.Controls.PrintDialog();
                            var server = new System.Printing.LocalPrintServer();
                            // Local queues are matched by full name, ignoring case. If none
                            // matches, the dialog keeps its default queue.
                            var queue = server.GetPrintQueues().FirstOrDefault(q => q.FullName.Equals(printerName, StringComparison.OrdinalIgnoreCase));
                            if (queue != null)
                            {
                                dialog.PrintQueue = queue;
                            }

                            // The page size is the chosen queue's printable area, and the loop
                            // below packs stickers down each page within it.
                            var pageSize = new System.Windows.Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
                            var document = new System.Windows.Documents.FixedDocument();
                            document.DocumentPaginator.PageSize = pageSize;
                            // The panel margin of 20 is taken from the top and bottom of each page.
                            double usableHeight = pageSize.Height - 40;
                            double usedHeight = 0;
                            var stack = new StackPanel { Margin = new Thickness(20) };
                            foreach (var item in items)
                            {
                                var sticker = BuildStickerVisual(item, layout);
                                sticker.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                                double stickerHeight = sticker.DesiredSize.Height;
                                // Pagination is greedy: a sticker that would overflow starts a new
                                // page unless the current page is empty, so a sticker taller than
                                // the page still gets placed. With a usable height of 1000 and
                                // stickers 300 tall, three fit per page (900 used) and the fourth
                                // starts page two.
                                if (stack.Children.Count > 0 && usedHeight + stickerHeight > usableHeight)
                                {
                                    AddStickerPage(document, stack, pageSize);
                                    stack = new StackPanel { Margin = new Thickness(20) };
                                    usedHeight = 0;
                                }
                                stack.Children.Add(sticker);
                                usedHeight += stickerHeight;
                            }
                            // The final page is added even when it holds no stickers.
                            AddStickerPage(document, stack, pageSize);

                            dialog.PrintDocument(document.DocumentPaginator, "Barcode Labels");
                            return (true, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Graphical Barcode Printing Failed.");
                            return (false, "تعذرت الطباعة. تأكد من توصيل الطابعة ثم حاول مجدداً.");
                        }
                    });
                }

                foreach (var item in items)
                {
                    // Actual raw ZPL string for direct hardware printing
                    string zpl = BuildZpl(item, layout);
                    
                    // Send directly to the printer's hardware queue via Win32 API
                    bool success = ZalvoFen.Wpf.Helpers.RawPrinterHelper.SendStringToPrinter(printerName, zpl);
                    
                    if (!success)
                    {
                        return (false, $"فشل إرسال البيانات لطابعة ({printerName}). يرجى التأكد من توصيلها وتشغيلها.");
                    }
                }

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Barcode Printing Failed.");
                return (false, "تعذرت الطباعة. تأكد من توصيل الطابعة ثم حاول مجدداً.");
            }
        });
    }

    /// <summary>
    /// A panel can have only one visual parent, which is why the caller creates a new StackPanel
    /// after each page.
    /// </summary>
    private static void AddStickerPage(System.Windows.Documents.FixedDocument document, StackPanel stack, System.Windows.Size pageSize)
    {
        var page = new System.Windows.Documents.FixedPage { Width = pageSize.Width, Height = pageSize.Height };
        page.Children.Add(stack);
        // Force WPF layout pass before printing to ensure barcode and text elements are fully measured and rendered
        page.Measure(pageSize);
        page.Arrange(new System.Windows.Rect(pageSize));
        page.UpdateLayout();
        var content = new System.Windows.Documents.PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        document.Pages.Add(content);
    }

    /// <summary>
    /// Yields the karat line, a stone line (S) only when GrossWeight exceeds Weight, G from Weight,
    /// T from GrossWeight, and a labor line only when showLabor is true and LaborCost is positive.
    /// With Karat 21, Weight 5.20, GrossWeight 5.75 and LaborCost 12.5, the lines are 21 K, S:
    /// 0.55, G: 5.20, T: 5.75 and L: 12.5. Numbers use the current culture's decimal separator.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> BuildDetailLines(GoldItemDto item, bool showLabor)
    {
        decimal stoneWeight = item.GrossWeight - item.Weight;

        yield return $"{item.Karat} K";
        if (stoneWeight > 0)
        {
            yield return $"S: {stoneWeight:0.00}";
        }

        yield return $"G: {item.Weight:0.00}";
        yield return $"T: {item.GrossWeight:0.00}";

        if (showLabor && item.LaborCost > 0)
        {
            yield return $"L: {item.LaborCost:0.##}";
        }
    }

    /// <summary>
    /// Builds a five-column grid: the left quiet area, the barcode with its text beneath, a gap,
    /// the detail text, and a star column that takes any leftover width. The Border fixes the outer
    /// size to the label and clips overflow. At 96/25.4, about 3.78 DIPs per mm, a 50 mm label is
    /// about 189 DIPs wide.
    /// </summary>
    private static FrameworkElement BuildStickerVisual(GoldItemDto item, StickerLayout layout)
    {
        const double MillimetersPerInch = 25.4;
        const double DipsPerInch = 96;
        const double DipsPerMillimeter = DipsPerInch / MillimetersPerInch;

        double labelWidth = layout.WidthMm * DipsPerMillimeter;
        double labelHeight = layout.HeightMm * DipsPerMillimeter;
        double quietAreaMm = Math.Max(0, layout.LeftMarginMm);
        double barcodeWidthMm = layout.BarcodeWidthMm;
        double gapMm = Math.Max(0, layout.GapMm);
        double quietAreaWidth = quietAreaMm * DipsPerMillimeter;
        // The barcode column is never narrower than 10 DIPs.
        double barcodeWidth = Math.Max(10, barcodeWidthMm * DipsPerMillimeter);
        double barcodeToTextGap = gapMm * DipsPerMillimeter;
        // Both arguments are constants, so the detail column is always 24 mm, about 90.7 DIPs.
        double detailWidth = Math.Max(20 * DipsPerMillimeter, 24 * DipsPerMillimeter);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(quietAreaWidth) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barcodeWidth) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barcodeToTextGap) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(detailWidth) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var barcode = new Grid { Margin = new Thickness(2, 4, 2, 4) };
        // The bar row gets BarcodeHeightPercent of the label height minus 12 DIPs, with a floor of
        // 1, and the text row takes the rest. A 25 mm label is about 94.5 DIPs, so 60 percent
        // gives about (94.5 - 12) × 0.6 = 49.5.
        barcode.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(Math.Max(1, (labelHeight - 12) * layout.BarcodeHeightPercent / 100d))
        });
        barcode.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Stretch.Fill scales the StickerMetrics geometry to the cell, so bar widths follow the
        // column size rather than a fixed module width.
        var barcodePath = new System.Windows.Shapes.Path
        {
            Fill = Brushes.Black,
            Data = StickerMetrics.BuildBarcodeGeometry(item.Barcode),
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };
        barcode.Children.Add(barcodePath);

        // With DownOnly, the Viewbox shrinks long barcode text to fit the column but never
        // enlarges short text beyond the configured font size.
        var barcodeLabel = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            Child = new TextBlock
            {
                Text = item.Barcode,
                FontSize = StickerMetrics.PointsToDips(layout.FontSize),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            }
        };
        Grid.SetRow(barcodeLabel, 1);
        barcode.Children.Add(barcodeLabel);
        Grid.SetColumn(barcode, 1);
        root.Children.Add(barcode);

        var details = new StackPanel();
        foreach (string line in BuildDetailLines(item, layout.ShowLabor))
        {
            details.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = StickerMetrics.PointsToDips(layout.FontSize),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            });
        }

        var detailBox = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = details
        };
        Grid.SetColumn(detailBox, 3);
        root.Children.Add(detailBox);

        var border = new Border
        {
            Margin = new Thickness(5),
            Width = labelWidth,
            Height = labelHeight,
            Background = Brushes.White,
            ClipToBounds = true,
            Child = root
        };

        return border;
    }


    /// <summary>
    /// Estimates the Code 128 symbol width in modules so BuildZpl can choose a bar width and centre
    /// the symbol. An all-digit string uses the digit-pair count; anything else costs 11 modules
    /// per character plus start, checksum and stop. For example, A123 gives 11 + 44 + 11 + 13 = 79,
    /// and 123456 gives 11 + 33 + 0 + 11 + 13 = 68.
    /// </summary>
    private static int CalculateCode128Modules(string? code)
    {
        if (string.IsNullOrEmpty(code)) return 79; // Approximate for empty

        bool canUseC = true;
        foreach (var c in code)
        {
            if (c < '0' || c > '9')
            {
                canUseC = false;
                break;
            }
        }

        if (canUseC)
        {
            int pairs = code.Length / 2;
            int remainder = code.Length % 2;
            return (11 + (pairs * 11) + (remainder * 22)) + 11 + 13;
        }
        else
        {
            // Code 128 B: Start B (11) + chars (11 each) + checksum (11) + stop (13)
            return 11 + (code.Length * 11) + 11 + 13;
        }
    }
    /// <summary>
    /// Builds one label at 8 dots per mm (203 dpi). ^CI28 selects UTF-8, ^PW and ^LL set the label
    /// size, and ^BY sets the module width. Then come a Code 128 field with no printed
    /// interpretation line, the barcode text centred beneath it with ^FB, and the detail lines
    /// stacked to the right of the barcode column.
    /// </summary>
    private static string BuildZpl(GoldItemDto item, StickerLayout layout)
    {
        const double DotsPerMillimeter = 8;
        int labelWidth = (int)Math.Round(layout.WidthMm * DotsPerMillimeter);
        int labelHeight = (int)Math.Round(layout.HeightMm * DotsPerMillimeter);
        int quietZoneStart = (int)Math.Round(Math.Max(0, layout.LeftMarginMm) * DotsPerMillimeter);
        int barcodeWidth = (int)Math.Round(Math.Max(10, layout.BarcodeWidthMm) * DotsPerMillimeter);
        int barcodeToTextGap = (int)Math.Round(Math.Max(0, layout.GapMm) * DotsPerMillimeter);
        int detailX = quietZoneStart + barcodeWidth + barcodeToTextGap;
        int modules = CalculateCode128Modules(item.Barcode);
        // Uses two dots per module when the whole symbol fits the column, otherwise one. A 40 mm
        // column is 320 dots; 79 modules need 158 dots at width 2, so width 2 is used and (320 -
        // 158) / 2 = 81 dots of padding centre the symbol.
        int moduleWidth = modules * 2 <= barcodeWidth ? 2 : 1;
        int barcodeModuleWidth = modules * moduleWidth;
        int barcodeX = quietZoneStart + Math.Max(0, (barcodeWidth - barcodeModuleWidth) / 2);
        // Text height is 16 percent of the label height clamped to 12–16 dots, and the gap is 8
        // percent with a 6-dot floor. The barcode takes BarcodeHeightPercent, clamped to 30–85, of
        // the remaining height, never under 24 dots. For a 25 mm label (200 dots), text is 16, gap
        // is 16, printable height is 168, and 60 percent gives 101.
        int textHeight = Math.Max(12, Math.Min(16, (int)Math.Round(labelHeight * 0.16)));
        int textGap = Math.Max(6, (int)Math.Round(labelHeight * 0.08));
        int printableHeight = Math.Max(24, labelHeight - textHeight - textGap);
        int requestedBarcodeHeight = (int)Math.Round(printableHeight * Math.Clamp(layout.BarcodeHeightPercent, 30d, 85d) / 100.0);
        int guaranteedBarcodeHeight = Math.Max(24, requestedBarcodeHeight);
        // Centres the barcode-plus-text block vertically with at least 6 dots at the top.
        // Continuing the example, (200 - 133) / 2 = 33.
        int barcodeY = Math.Max(6, (labelHeight - (guaranteedBarcodeHeight + textGap + textHeight)) / 2);
        int textY = barcodeY + guaranteedBarcodeHeight + textGap;
        // Converts font points to dots at 203 per inch with a minimum of 10. The size then shrinks
        // so every detail line fits in the label height minus 12 dots, and the block is centred
        // vertically. For example, 10 pt gives 28 dots; four lines on a 200-dot label allow 47, so
        // 28 stays and detailY starts at (200 - 112) / 2 = 44.
        int detailFont = Math.Max(10, (int)Math.Round(layout.FontSize * 203d / 72d));
        var detailLines = BuildDetailLines(item, layout.ShowLabor).ToList();
        int detailFontFit = Math.Min(detailFont, Math.Max(10, (labelHeight - 12) / Math.Max(1, detailLines.Count)));
        int detailY = Math.Max(6, (labelHeight - (detailFontFit * detailLines.Count)) / 2);

        var zpl = new System.Text.StringBuilder();
        zpl.Append("^XA\n");
        zpl.Append("^CI28\n");
        zpl.Append($"^PW{labelWidth}\n");
        zpl.Append($"^LL{labelHeight}\n");
        zpl.Append($"^BY{moduleWidth}\n");
        zpl.Append($"^FO{barcodeX},{barcodeY}^BCN,{guaranteedBarcodeHeight},N,N,N,A^FD{item.Barcode}^FS\n");
        zpl.Append($"^FO{barcodeX},{textY}^FB{barcodeModuleWidth},1,0,C^A0N,{textHeight},{textHeight}^FD{item.Barcode}^FS\n");
        foreach (string line in detailLines)
        {
            zpl.Append($"^FO{detailX},{detailY}^A0N,{detailFontFit},{detailFontFit}^FD{line}^FS\n");
            detailY += detailFontFit;
        }
        zpl.Append("^XZ");
        return zpl.ToString();
    }
}
