// PENDING (issue 7): placeholder until the real implementation lands.
namespace ZalvoFen.Wpf.Services;

public class InvoiceTemplate
{
    public bool UseFreeDesign { get; set; }
    public double PageWidthMm { get; set; }
    public double PageHeightMm { get; set; }
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    public string? BackgroundImagePath { get; set; }
    public string FontFamily { get; set; } = string.Empty;
    public bool ShowCurrency { get; set; }
    public bool PrintBackground { get; set; }
    public List<InvoiceTemplateElement> Elements { get; set; } = new();

    public InvoiceTemplateElement Get(string key) => throw new NotImplementedException("issue 7");
    public void EnsureDefaults() => throw new NotImplementedException("issue 7");
    public static InvoiceTemplateElement CreateDefaultElement(string key) => throw new NotImplementedException("issue 7");
}
