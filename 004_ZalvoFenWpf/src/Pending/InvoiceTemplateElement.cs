// PENDING (issue 7): placeholder until the real implementation lands.
namespace ZalvoFen.Wpf.Services;

public class InvoiceTemplateElement
{
    public string Key { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double FontSize { get; set; }
    public bool IsVisible { get; set; }
    public bool IsBold { get; set; }
    public string Alignment { get; set; } = string.Empty;
    public string FontColor { get; set; } = string.Empty;
    public string? FontFamily { get; set; }
    public double RowHeight { get; set; }
    public bool ShowHeader { get; set; }
    public bool ShowGridlines { get; set; }
    public bool ShowHeaderBackground { get; set; }
    public string? PrefixLabel { get; set; }
    public bool SplitWeight { get; set; }
    public double ColGram { get; set; }
    public double ColMilligram { get; set; }
    public double ColDescription { get; set; }
    public double ColWeight { get; set; }
    public double ColKarat { get; set; }
    public double ColPrice { get; set; }
}
