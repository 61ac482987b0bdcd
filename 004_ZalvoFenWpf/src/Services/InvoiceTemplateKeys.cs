namespace ZalvoFen.Wpf.Services;

/// <summary>
/// The keys of the invoice elements a template holds, in the order the designer lists them. Every
/// key has a label in the designer and a default place in <see cref="InvoiceTemplate.CreateDefaultElement"/>.
/// </summary>
public static class InvoiceTemplateKeys
{
    public static IReadOnlyList<string> All { get; } = new[]
    {
        "InvoiceNumber", "Date", "CustomerName", "Total", "Remaining", "ItemsTable", "StoreName",
        "InvoiceNote", "CashierName", "PrintTime", "Logo", "Phone", "Address",
    };
}
