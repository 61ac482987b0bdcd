namespace ZalvoFen.Wpf.Services;

/// <summary>
/// One element of an invoice template. Position, size, row height and the item-table column
/// widths are millimetres; the column widths act as proportions. A property missing from a saved
/// file keeps the value given here, the same the designer starts an element with.
/// </summary>
public class InvoiceTemplateElement
{
    public string Key { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double FontSize { get; set; } = 12;
    public bool IsVisible { get; set; } = true;
    public bool IsBold { get; set; }
    public string Alignment { get; set; } = "Right";
    public string FontColor { get; set; } = "#000000";
    /// <summary>Blank means the template's font.</summary>
    public string? FontFamily { get; set; }
    public double RowHeight { get; set; } = 8;
    public bool ShowHeader { get; set; } = true;
    public bool ShowGridlines { get; set; }
    public bool ShowHeaderBackground { get; set; }
    public string? PrefixLabel { get; set; }
    public bool SplitWeight { get; set; }
    public double ColGram { get; set; } = 12;
    public double ColMilligram { get; set; } = 12;
    public double ColDescription { get; set; } = 40;
    public double ColWeight { get; set; } = 20;
    public double ColKarat { get; set; } = 15;
    public double ColPrice { get; set; } = 25;
}
