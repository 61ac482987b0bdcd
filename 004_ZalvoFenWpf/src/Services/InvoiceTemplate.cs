namespace ZalvoFen.Wpf.Services;

/// <summary>
/// A saved invoice design: the page in millimetres, the printer offset, the optional background
/// picture of the pre-printed receipt and one element per <see cref="InvoiceTemplateKeys"/> key.
/// A new template is the programmed default: an A5 page with every element in its default place.
/// </summary>
public class InvoiceTemplate
{
    /// <summary>False prints the programmed default layout and ignores the designer's positions.</summary>
    public bool UseFreeDesign { get; set; }
    public double PageWidthMm { get; set; } = 148;
    public double PageHeightMm { get; set; } = 210;
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    public string? BackgroundImagePath { get; set; }
    public string FontFamily { get; set; } = "Arial";
    public bool ShowCurrency { get; set; } = true;
    /// <summary>False when the paper already carries the receipt design, so only the data prints.</summary>
    public bool PrintBackground { get; set; }
    public List<InvoiceTemplateElement> Elements { get; set; } = new();

    /// <summary>The element with this key, or its default when the template has none.</summary>
    public InvoiceTemplateElement Get(string key)
        => Elements.FirstOrDefault(e => e.Key == key) ?? CreateDefaultElement(key);

    /// <summary>
    /// Fills what a saved file left out: the page size, the font and any element whose key the
    /// template does not hold yet (e.g. a file saved before that element existed).
    /// </summary>
    public void EnsureDefaults()
    {
        if (PageWidthMm <= 0) PageWidthMm = 148;
        if (PageHeightMm <= 0) PageHeightMm = 210;
        if (string.IsNullOrWhiteSpace(FontFamily)) FontFamily = "Arial";

        foreach (var key in InvoiceTemplateKeys.All)
        {
            if (!Elements.Any(e => e.Key == key))
                Elements.Add(CreateDefaultElement(key));
        }
    }

    /// <summary>
    /// The default place and style of an element on an A5 page (148 × 210 mm, 10 mm margins): the
    /// store's logo, name and contacts at the top, invoice and customer details below, the items
    /// table in the middle and the totals, cashier and note at the bottom.
    /// </summary>
    public static InvoiceTemplateElement CreateDefaultElement(string key)
    {
        InvoiceTemplateElement At(double x, double y, double width, double height, double fontSize,
            string? prefix = null, bool bold = false, string alignment = "Right") => new()
        {
            Key = key, X = x, Y = y, Width = width, Height = height, FontSize = fontSize,
            PrefixLabel = prefix, IsBold = bold, Alignment = alignment,
        };

        return key switch
        {
            "Logo" => At(10, 6, 30, 24, 12, alignment: "Center"),
            "StoreName" => At(44, 7, 94, 10, 20, bold: true),
            "Phone" => At(44, 18, 94, 6, 11, "هاتف:"),
            "Address" => At(44, 24, 94, 8, 10),
            "InvoiceNumber" => At(78, 36, 60, 7, 12, "رقم الفاتورة:", bold: true),
            "Date" => At(10, 36, 60, 7, 12, "التاريخ:"),
            "CustomerName" => At(78, 44, 60, 7, 12, "الزبون:"),
            "PrintTime" => At(10, 44, 60, 7, 12, "الوقت:"),
            "ItemsTable" => new InvoiceTemplateElement
            {
                Key = key, X = 10, Y = 54, Width = 128, Height = 96, FontSize = 11, RowHeight = 8,
                ShowHeader = true, ShowGridlines = true, ShowHeaderBackground = true,
            },
            "Total" => At(78, 154, 60, 8, 14, "الإجمالي:", bold: true),
            "Remaining" => At(10, 154, 60, 8, 12, "المتبقي:"),
            "CashierName" => At(78, 164, 60, 7, 11, "الكاشير:"),
            "InvoiceNote" => At(10, 176, 128, 20, 11, alignment: "Center"),
            _ => At(10, 10, 60, 8, 12),
        };
    }
}
