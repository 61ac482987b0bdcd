using System;
using System.IO;
using System.Text.Json;
using ZalvoFen.Application.Features.Inventory;

namespace ZalvoFen.Wpf.Services;

// Persisted renderer options for barcode stickers.
public class StickerSettings
{
    public double WidthMm { get; set; } = StickerLayout.Default.WidthMm;

    public double HeightMm { get; set; } = StickerLayout.Default.HeightMm;

    public double FontSize { get; set; } = StickerLayout.Default.FontSize;

    public double BarcodeHeightPercent { get; set; } = StickerLayout.Default.BarcodeHeightPercent;

    public double GapMm { get; set; } = StickerLayout.Default.GapMm;

    public bool ShowLabor { get; set; } = StickerLayout.Default.ShowLabor;

    /// <summary>
    /// Used for preview only; it is not passed to ToLayout and is never clamped.
    /// </summary>
    public double PreviewZoom { get; set; } = 3d;

    public double LeftMarginMm { get; set; } = StickerLayout.Default.LeftMarginMm;

    public double BarcodeWidthMm { get; set; } = StickerLayout.Default.BarcodeWidthMm;

    /// <summary>
    /// A null or blank value lets ResolveAvailablePrinterName pick a queue automatically.
    /// </summary>
    public string? PrinterName { get; set; }

    /// <summary>
    /// Non-finite values such as NaN or infinity, which can arrive from hand-edited JSON, fall back
    /// before clamping. A negative margin or gap falls back to 2 mm or 3 mm, and a non-positive
    /// barcode width falls back to 22 mm. Example: WidthMm 200 becomes 150, and BarcodeWidthMm 0
    /// becomes 22.
    /// </summary>
    public StickerLayout ToLayout()
    {
        double width = Math.Clamp(double.IsFinite(WidthMm) ? WidthMm : StickerLayout.Default.WidthMm, 10.0, 150.0);
        double height = Math.Clamp(double.IsFinite(HeightMm) ? HeightMm : StickerLayout.Default.HeightMm, 8.0, 100.0);
        double leftMargin = Math.Clamp(double.IsFinite(LeftMarginMm) && LeftMarginMm >= 0.0 ? LeftMarginMm : 2.0, 0.0, 30.0);
        double barcodeW = Math.Clamp(double.IsFinite(BarcodeWidthMm) && BarcodeWidthMm > 0.0 ? BarcodeWidthMm : 22.0, 10.0, 60.0);
        double gap = Math.Clamp(double.IsFinite(GapMm) && GapMm >= 0.0 ? GapMm : 3.0, 0.0, 50.0);
        double fontSize = Math.Clamp(double.IsFinite(FontSize) ? FontSize : StickerLayout.Default.FontSize, 4.0, 24.0);
        double barcodePercent = Math.Clamp(double.IsFinite(BarcodeHeightPercent) ? BarcodeHeightPercent : StickerLayout.Default.BarcodeHeightPercent, 20.0, 90.0);

        return new StickerLayout(width, height, fontSize, barcodePercent, ShowLabor, gap, leftMargin, barcodeW);
    }
}

// Reads and writes sticker settings at %APPDATA%\ZalvoFen\sticker-settings.json.
// Every failure is swallowed: a sticker print must never crash the WPF shell.
public static class StickerSettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZalvoFen",
        "sticker-settings.json");

    /// <summary>
    /// A missing file, or a file holding JSON null, yields defaults. Properties absent from the
    /// file keep their initializer values. Nothing is range-checked here; ToLayout does that.
    /// </summary>
    public static StickerSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<StickerSettings>(json) ?? new StickerSettings();
            }
        }
        catch
        {
            // Corrupt or unreadable settings never crash the shell — fall back to defaults.
        }

        return new StickerSettings();
    }

    public static void Save(StickerSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writes the raw, unclamped values and replaces the whole file.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Settings persistence failure must never disturb the UI.
        }
    }

    /// <summary>
    /// Resolution order is the saved name (not checked against existing queues), then the first
    /// queue whose name contains "Zebra" in any case, then the default queue, then the first queue
    /// with a non-blank name, otherwise null. The settings file is re-read on every call.
    /// </summary>
    public static string? ResolveAvailablePrinterName()
    {
        StickerSettings settings = Load();
        if (!string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            return settings.PrinterName;
        }

        try
        {
            using var server = new System.Printing.LocalPrintServer();
            var queues = server.GetPrintQueues();

            foreach (var queue in queues)
            {
                if (queue.FullName.Contains("Zebra", StringComparison.OrdinalIgnoreCase))
                {
                    return queue.FullName;
                }
            }

            // This nested try lets a missing default queue still reach the last fallback.
            try
            {
                var defaultQueue = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                if (defaultQueue != null && !string.IsNullOrWhiteSpace(defaultQueue.FullName))
                {
                    return defaultQueue.FullName;
                }
            }
            catch
            {
                // No default queue assigned — fall through to the first enumerated queue.
            }

            foreach (var queue in queues)
            {
                if (!string.IsNullOrWhiteSpace(queue.FullName))
                {
                    return queue.FullName;
                }
            }
        }
        catch
        {
            // Print spooler unavailable.
        }

        return null;
    }
}

// Geometry helpers shared by the sticker settings dialog preview and print pipeline.
public static class StickerMetrics
{
    // WPF lays out device-independent units (96 DIP per inch) — multiply a millimetre
    // value by 96/25.4 to get DIPs.
    public const double DipsPerMm = 96.0 / 25.4;

    // 72 typographic points per inch vs WPF's 96 DIPs per inch.
    public static double PointsToDips(double points) => points * 96.0 / 72.0;

    /// <summary>
    /// The upper bound is the width minus 10 mm, never below 0. Example: a width of 40 allows gaps
    /// of 0 to 30 mm, while a width of 8 forces 0.
    /// </summary>
    public static double ClampGapMm(double gapMm, double widthMm)
    {
        return Math.Clamp(
            double.IsFinite(gapMm) ? gapMm : StickerLayout.Default.GapMm,
            0.0,
            Math.Max(0.0, widthMm - 2.0 - 8.0));
    }

    // Builds the bars of a Code 128 barcode as one geometry, one unit wide per module
    // and one unit high; callers scale it to the sticker.
    public static System.Windows.Media.Geometry BuildBarcodeGeometry(string barcode)
    {
        var group = new System.Windows.Media.GeometryGroup();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return group;
        }

        var writer = new ZXing.OneD.Code128Writer();
        // Passing 0 for both sizes requests ZXing's minimal matrix, so each column is one module.
        ZXing.Common.BitMatrix bits = writer.encode(barcode, ZXing.BarcodeFormat.CODE_128, 0, 0);

        int width = bits.Width;
        int runStart = -1;
        // Running to x == width treats one column past the end as light, which closes a bar that
        // touches the right edge.
        for (int x = 0; x <= width; x++)
        {
            bool dark = x < width && bits[x, 0];
            if (dark && runStart == -1)
            {
                runStart = x;
            }
            else if (!dark && runStart != -1)
            {
                group.Children.Add(new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(runStart, 0, x - runStart, 1)));
                runStart = -1;
            }
        }

        // Freezing makes the geometry immutable, so the same instance can be shared by preview and
        // print.
        group.Freeze();
        return group;
    }
}
