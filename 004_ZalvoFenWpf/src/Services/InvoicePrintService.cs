using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using WpfTextAlignment = System.Windows.TextAlignment;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// A single data row of the invoice items table, ready to print. The numeric
/// <see cref="WeightGrams"/> is kept alongside the formatted string so a template can split it into
/// grams and milligrams columns.
/// </summary>
/// <param name="Description">Item description.</param>
/// <param name="Weight">Formatted weight string shown in a combined weight column.</param>
/// <param name="Karat">Formatted karat/purity.</param>
/// <param name="Price">Formatted line price.</param>
/// <param name="WeightGrams">Raw weight in grams, for grams / milligrams splitting.</param>
public record InvoicePrintRow(string Description, string Weight, string Karat, string Price, decimal WeightGrams = 0)
{
    /// <summary>Splits <see cref="WeightGrams"/> into whole grams and a 3-digit milligrams string.</summary>
    public (string, string) SplitWeight()
    {
        // Weight is rounded to whole milligrams, half away from zero, on the absolute value so
        // that the sign can be added back separately. For example, 4.2505 g becomes 4251 mg, which
        // splits to "4" and "251".
        long milligrams = (long)Math.Round(Math.Abs(WeightGrams) * 1000m, MidpointRounding.AwayFromZero);
        // Integer division and modulo run on the non-negative milligram count, so -1.2 g gives
        // "-1" and "200" rather than a negative remainder.
        return ((WeightGrams < 0 ? "-" : string.Empty) + (milligrams / 1000).ToString(CultureInfo.InvariantCulture),
            (milligrams % 1000).ToString("000", CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// All the dynamic data a template is rendered with: header fields, the items grid, totals and the embedded logo.
/// </summary>
public class InvoicePrintData
{
    public string InvoiceNumber { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Remaining { get; set; }
    public string CurrencySymbol { get; set; } = "د.ع";
    public string StoreName { get; set; } = string.Empty;
    public string InvoiceNote { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    /// <summary>Time the receipt was printed, e.g. "06:38 PM".</summary>
    public string PrintTime { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>The store logo as a base64 PNG string; decoded when the Logo element is built.</summary>
    public string LogoBase64 { get; set; } = string.Empty;
    /// <summary>The invoice items grid displayed as a real table.</summary>
    public List<InvoicePrintRow> Rows { get; set; } = new();

    /// <summary>Formats a receipt time in 12-hour Arabic form (e.g. "06:38 PM") for <see cref="PrintTime"/>.</summary>
    public static string FormatPrintTime(DateTime time) => time.ToString("hh:mm tt", new CultureInfo("ar-IQ"));

    /// <summary>Sample data for the designer preview and test prints.</summary>
    public static InvoicePrintData Sample(string? storeName = null, string? invoiceNote = null,
        string? cashierName = null, string? phone = null, string? address = null, string? logoBase64 = null) => new()
    {
        InvoiceNumber = "INV-1024",
        Date = DateTime.Now.ToString("yyyy/MM/dd"),
        CustomerName = "أحمد محمد علي",
        Total = 2_450_000,
        Remaining = 450_000,
        StoreName = string.IsNullOrWhiteSpace(storeName) ? "اسم المحل" : storeName,
        InvoiceNote = string.IsNullOrWhiteSpace(invoiceNote) ? "المباع لا يرد ولا يستبدل" : invoiceNote,
        CashierName = string.IsNullOrWhiteSpace(cashierName) ? "admin" : cashierName,
        Phone = string.IsNullOrWhiteSpace(phone) ? "07XX XXX XXXX" : phone,
        Address = string.IsNullOrWhiteSpace(address) ? "عنوان المحل" : address,
        LogoBase64 = logoBase64 ?? string.Empty,
        PrintTime = FormatPrintTime(DateTime.Now),
        Rows = new List<InvoicePrintRow>
        {
            new("خاتم ذهب نسائي", "4.250", "21K", "1,050,000", 4.250m),
            new("سلسلة إيطالي", "6.050", "18K", "1,100,000", 6.050m),
            new("حلق أطفال", "1.200", "21K", "300,000", 1.200m),
        },
    };

    /// <summary>
    /// Returns the formatted text for a text-based element. <paramref name="showCurrency"/>
    /// controls whether the monetary fields get the currency symbol appended.
    /// </summary>
    public string GetText(string key, bool showCurrency)
    {
        // The symbol gets a leading space, so that with showCurrency a total of 2450000 renders as
        // "2,450,000 د.ع".
        string cur = showCurrency ? " " + CurrencySymbol : string.Empty;
        // An unknown key yields an empty string rather than throwing, so a template element with
        // an unrecognised key prints blank.
        return key switch
        {
            "InvoiceNumber" => InvoiceNumber,
            "Date" => Date,
            "CustomerName" => CustomerName,
            "Total" => $"{Total:N0}{cur}",
            "Remaining" => Remaining > 0 ? $"{Remaining:N0}{cur}" : $"0{cur}",
            "StoreName" => StoreName,
            "InvoiceNote" => InvoiceNote,
            "CashierName" => CashierName,
            "PrintTime" => PrintTime,
            "Phone" => Phone,
            "Address" => Address,
            _ => string.Empty,
        };
    }
}

/// <summary>
/// Renders invoice templates into visuals and prints them.
/// </summary>
public static class InvoiceTemplateRenderer
{
    /// <summary>
    /// The header fill is frozen once and shared by every header cell of every table built.
    /// </summary>
    private static readonly Brush HeaderBackground = CreateFrozenBrush(Color.FromRgb(0xF3, 0xE9, 0xC6));

    /// <summary>Converts millimetres to device-independent pixels (1/96 inch).</summary>
    public static double Mm(double mm) => mm * (96.0 / 25.4);

    /// <summary>
    /// Maps a display alignment name to a text alignment; the default — and "Right" — mean
    /// right-aligned, which is the invoice convention in Arabic.
    /// </summary>
    public static TextAlignment ParseAlignment(string? alignment) => alignment switch
    {
        "Left" => WpfTextAlignment.Left,
        "Center" => WpfTextAlignment.Center,
        _ => WpfTextAlignment.Right,
    };

    /// <summary>
    /// Builds a full-size visual of the invoice by placing each template element on a canvas at its
    /// physical position. Every element is a self-contained control, so the same canvas renders
    /// identically on screen and on paper.
    /// </summary>
    /// <param name="includeBackground">False when printing on pre-printed paper, so only the variable
    /// fields are emitted.</param>
    /// <param name="originXDip">Printer-queue X origin in DIPs — non-zero when the print queue's
    /// imageable area doesn't start at the physical page edge. Subtracted
    /// from every element and background position so content lands on the template-defined base.</param>
    /// <param name="originYDip">Printer-queue Y origin in DIPs; see <paramref name="originXDip"/>.</param>
    public static Canvas Build(InvoiceTemplate template, InvoicePrintData data, bool includeBackground,
        double originXDip = 0, double originYDip = 0)
    {
        // The canvas is fixed to the template's page size in DIPs. ClipToBounds drops anything an
        // element or offset pushes past the page edge.
        var canvas = new Canvas
        {
            Width = Mm(template.PageWidthMm),
            Height = Mm(template.PageHeightMm),
            Background = Brushes.White,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            ClipToBounds = true
        };

        // When the background is excluded, no image is loaded at all, so a missing or unreadable
        // background file matters only when it is requested.
        if (includeBackground)
        {
            var background = InvoiceTemplateStore.LoadImage(template.BackgroundImagePath);
            if (background != null)
            {
                var backgroundImage = new System.Windows.Controls.Image
                {
                    Source = background,
                    Stretch = Stretch.Fill,
                    Width = canvas.Width,
                    Height = canvas.Height
                };
                // The background is shifted by the queue origin like the elements are, so it stays
                // aligned with them on paper.
                Canvas.SetLeft(backgroundImage, -originXDip);
                Canvas.SetTop(backgroundImage, -originYDip);
                canvas.Children.Add(backgroundImage);
            }
        }

        // A single template-level font instance is reused by every element that has no font of its
        // own.
        var fallbackFont = new FontFamily(template.FontFamily);
        foreach (var element in template.Elements.Where(e => e.IsVisible))
        {
            // Only ItemsTable and Logo get dedicated builders. Every other key, including unknown
            // ones, becomes a text field.
            FrameworkElement control = element.Key switch
            {
                "ItemsTable" => BuildTable(element, data.Rows, fallbackFont),
                "Logo" => BuildLogo(element, InvoiceTemplateStore.LoadImageFromBase64(data.LogoBase64)),
                _ => BuildField(element, WithPrefix(element.PrefixLabel, data.GetText(element.Key, template.ShowCurrency)), fallbackFont),
            };

            // The template-wide offset in millimetres is added to each element's own position
            // before conversion. The printer origin is then subtracted in DIPs.
            Canvas.SetLeft(control, Mm(element.X + template.OffsetXMm) - originXDip);
            Canvas.SetTop(control, Mm(element.Y + template.OffsetYMm) - originYDip);
            canvas.Children.Add(control);
        }

        return canvas;
    }

    /// <summary>Parses a color string into a brush, falling back to black on bad input.</summary>
    public static Brush ParseBrush(string? color)
    {
        // A malformed colour string throws from ColorConverter. This block turns that throw into
        // the black fallback.
        try
        {
            if (!string.IsNullOrWhiteSpace(color) &&
                ColorConverter.ConvertFromString(color) is Color value)
                return CreateFrozenBrush(value);
        }
        catch
        {
            // Fall through to a safe default below.
        }

        return Brushes.Black;
    }

    /// <summary>
    /// Prefixes a field's value with its Arabic lead-in label (stored on the element), so custom
    /// fields the user adds can be named, e.g. "التاريخ: 2026/07/11".
    /// </summary>
    public static string WithPrefix(string? prefix, string value) =>
        string.IsNullOrWhiteSpace(prefix) ? value : prefix.TrimEnd() + " " + value;

    /// <summary>Resolves an element's font, falling back to the template font when blank.</summary>
    public static FontFamily ResolveFont(InvoiceTemplateElement element, FontFamily fallback) =>
        string.IsNullOrWhiteSpace(element.FontFamily) ? fallback : new FontFamily(element.FontFamily);

    /// <summary>
    /// Builds a single positioned text element. Only the note and address wrap; other values stay
    /// on one line and a too-long value simply overflows its own frame.
    /// </summary>
    public static FrameworkElement BuildField(InvoiceTemplateElement element, string text, FontFamily fontFamily)
    {
        // Width and height come from the template, so text that does not wrap can run past this
        // frame.
        var shell = new Border { Width = Mm(element.Width), Height = Mm(element.Height) };
        var block = new TextBlock
        {
            Text = text,
            FontFamily = ResolveFont(element, fontFamily),
            FontSize = element.FontSize,
            FontWeight = element.IsBold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = ParseBrush(element.FontColor),
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            TextAlignment = ParseAlignment(element.Alignment),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = element.Key is "InvoiceNote" or "Address" ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        shell.Child = block;
        return shell;
    }

    /// <summary>
    /// Builds the store logo element from the base64 image carried in the print data
    /// (<see cref="InvoicePrintData.LogoBase64"/>).
    /// </summary>
    public static FrameworkElement BuildLogo(InvoiceTemplateElement element, ImageSource? logo)
    {
        var shell = new Border { Width = Mm(element.Width), Height = Mm(element.Height) };
        // With no decodable logo, an empty frame is still returned, so the element keeps its slot
        // on the canvas.
        shell.Child = logo is null
            ? null
            : new System.Windows.Controls.Image
            {
                Source = logo,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = element.Alignment switch
                {
                    "Left" => System.Windows.HorizontalAlignment.Left,
                    "Center" => System.Windows.HorizontalAlignment.Center,
                    _ => System.Windows.HorizontalAlignment.Right,
                },
                VerticalAlignment = VerticalAlignment.Center,
            };
        return shell;
    }

    /// <summary>
    /// Builds the items grid as a real table: an optional header row, one row per invoice item, and
    /// bordered cells so it reads as a table rather than text. Columns use the element's configured
    /// proportional widths.
    /// </summary>
    public static FrameworkElement BuildTable(InvoiceTemplateElement element,
        IReadOnlyList<InvoicePrintRow> rows, FontFamily fontFamily)
    {
        // The host lays the table out right-to-left, so the first declared column sits on the right.
        var host = new Grid
        {
            Width = Mm(element.Width),
            Height = Mm(element.Height),
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var grid = new Grid();

        // The column count depends on SplitWeight: five columns with separate grams and
        // milligrams, or four with a combined weight. The header arrays and row arrays below must
        // match this order.
        double[] widths = element.SplitWeight
            ? new[] { element.ColDescription, element.ColGram, element.ColMilligram, element.ColKarat, element.ColPrice }
            : new[] { element.ColDescription, element.ColWeight, element.ColKarat, element.ColPrice };
        // Widths are star proportions clamped to at least 1, so a zero or negative setting cannot
        // collapse a column.
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(w, 1), GridUnitType.Star) });

        var font = ResolveFont(element, fontFamily);
        var foreground = ParseBrush(element.FontColor);

        // The row total is known before any row is added, so AddRow can leave the bottom border
        // off the last row.
        int rowCount = (element.ShowHeader ? 1 : 0) + rows.Count;
        // Row height is clamped to at least 3 mm. For example, 5 mm becomes about 18.9 DIPs.
        double rowHeight = Mm(Math.Max(element.RowHeight, 3));
        int rowIndex = 0;

        // Each cell draws only its trailing and bottom rules; the last column and last row skip
        // theirs. The outer border supplies the table edge, so no line is doubled.
        void AddRow(string[] cells, bool bold, bool isHeader)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });
            for (int c = 0; c < cells.Length; c++)
            {
                var cell = new Border
                {
                    Background = isHeader && element.ShowHeaderBackground ? HeaderBackground : null,
                    BorderBrush = foreground,
                    BorderThickness = element.ShowGridlines
                        ? new Thickness(0, 0, c < cells.Length - 1 ? 0.75 : 0, rowIndex < rowCount - 1 ? 0.75 : 0)
                        : new Thickness(0),
                    Child = new TextBlock
                    {
                        Text = cells[c],
                        FontFamily = font,
                        FontSize = element.FontSize,
                        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = foreground,
                        // Only the description column carries the configured alignment;
                        // all other columns stay centred.
                        TextAlignment = c == 0
                            ? ParseAlignment(element.Alignment)
                            : WpfTextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(2, 0, 2, 0),
                    },
                };
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }

            rowIndex++;
        }

        // The header must be added first, because rowIndex assigns grid rows in call order.
        if (element.ShowHeader)
            AddRow(element.SplitWeight
                ? new[] { "وصف القطعة", "غرام", "مليغرام", "العيار", "السعر" }
                : new[] { "وصف القطعة", "الوزن", "العيار", "السعر" }, bold: true, isHeader: true);

        // Rows that do not fit in the element's height are clipped by the host's ClipToBounds, not
        // paginated.
        foreach (var row in rows)
        {
            if (element.SplitWeight)
            {
                // Split the raw weight into its whole-grams part and the 3-digit
                // milligrams remainder, so they render in separate columns.
                var (grams, mg) = row.SplitWeight();
                AddRow(new[] { row.Description, grams, mg, row.Karat, row.Price }, element.IsBold, isHeader: false);
            }
            else
            {
                AddRow(new[] { row.Description, row.Weight, row.Karat, row.Price }, element.IsBold, isHeader: false);
            }
        }

        // Outer border around the whole table; AddRow already drew the inner horizontal and vertical rules.
        host.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = foreground,
            BorderThickness = element.ShowGridlines && rowCount > 0
                ? new Thickness(0.75)
                : new Thickness(0),
            Child = grid,
        });
        return host;
    }

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be shared across visuals without change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Prints the invoice. The print ticket's page size is driven from the template dimensions, and
    /// any printer-reported origin (non-zero for queue types whose imageable area doesn't start at the
    /// physical page edge) is subtracted so output lands on the exact
    /// template-defined base regardless of the printer driver.
    /// </summary>
    /// <param name="jobName">Label shown in the Windows print queue.</param>
    public static void Print(InvoiceTemplate template, InvoicePrintData data, bool includeBackground,
        string jobName)
    {
        var dialog = new PrintDialog();
        // Cancelling the dialog returns without building or printing anything.
        if (dialog.ShowDialog() != true) return;

        double widthDip = Mm(template.PageWidthMm);
        double heightDip = Mm(template.PageHeightMm);
        // Some drivers reject a custom media size. In that case printing continues on the default
        // size, and content can be clipped.
        try { dialog.PrintTicket.PageMediaSize = new PageMediaSize(widthDip, heightDip); }
        catch { /* keep the printer's default media size */ }
        try
        {
            // Orientation is inferred from the template's dimensions; a square page is treated as
            // portrait.
            dialog.PrintTicket.PageOrientation = widthDip > heightDip
                ? PageOrientation.Landscape
                : PageOrientation.Portrait;
        }
        catch { /* not every printer exposes orientation */ }

        // Queue imageable-area origin: tells us where the printer's own printable area starts.
        // Template positions are relative to the physical page edge, so the origin is subtracted
        // so each element lands at its template position.
        double originX = 0, originY = 0;
        try
        {
            // Capabilities are queried against the already-modified ticket, so the origin reflects
            // the requested media size.
            var caps = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
            if (caps.PageImageableArea is { } area)
            {
                originX = area.OriginWidth;
                originY = area.OriginHeight;
            }
        }
        catch { /* not every printer exposes imageable area; fall back to (0, 0) */ }

        // The visual is built only after the origin is known, because the origin is baked into
        // every position.
        var visual = Build(template, data, includeBackground, originX, originY);
        // On pre-printed stock, the white fill is removed so nothing covers the paper's own
        // printing.
        if (!includeBackground)
            visual.Background = Brushes.Transparent;

        // A visual that is never shown in a window has no layout until Measure, Arrange and
        // UpdateLayout are run explicitly. Skipping this step would print it unlaid out.
        visual.Measure(new System.Windows.Size(widthDip, heightDip));
        visual.Arrange(new Rect(new System.Windows.Size(widthDip, heightDip)));
        visual.UpdateLayout();
        dialog.PrintVisual(visual, jobName);
    }
}
