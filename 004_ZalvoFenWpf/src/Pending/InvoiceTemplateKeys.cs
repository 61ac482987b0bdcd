// PENDING (issue 7): placeholder until the real implementation lands.
namespace ZalvoFen.Wpf.Services;

public static class InvoiceTemplateKeys
{
    public static IReadOnlyList<string> All => throw new NotImplementedException("issue 7");
}
