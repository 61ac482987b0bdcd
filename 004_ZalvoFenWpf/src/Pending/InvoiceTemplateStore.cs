// PENDING (issue 7): placeholder until the real implementation lands.
using System.Windows.Media;

namespace ZalvoFen.Wpf.Services;

public static class InvoiceTemplateStore
{
    public static InvoiceTemplate Load() => throw new NotImplementedException("issue 7");
    public static void Save(InvoiceTemplate template) => throw new NotImplementedException("issue 7");
    public static ImageSource? LoadImage(string? path) => throw new NotImplementedException("issue 7");
    public static ImageSource? LoadImageFromBase64(string? base64) => throw new NotImplementedException("issue 7");
    public static string ImportBackground(string sourceFile) => throw new NotImplementedException("issue 7");
}
