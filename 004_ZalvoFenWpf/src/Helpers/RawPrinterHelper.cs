/*
 * Sends a text to a printer queue as one RAW print job. The text is encoded as UTF-8, a printer
 * handle is opened, and a document and one page are started. The bytes are then written and each
 * stage is ended in reverse order. Nested try/finally blocks end the document and close the handle
 * on every exit once each was opened, including the early false returns.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Sends raw bytes (ZPL) straight to a Windows printer queue through the spooler (winspool),
/// bypassing the printer driver's rendering.
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// Sequential Unicode layout matches the wide-character DOC_INFO_1 structure that
    /// StartDocPrinterW reads at level 1, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Returns the print job id, or 0 on failure, which is why the result is an int rather than a
    /// bool.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOW pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    /// <summary>
    /// dwWritten reports how many bytes the spooler accepted, which can be fewer than dwCount.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// True only when the whole text reached the queue as one RAW job.
    /// </summary>
    public static bool SendStringToPrinter(string printerName, string zpl)
    {
        // The count sent is the UTF-8 byte length, not the string length: "é" becomes 2 bytes.
        var bytes = Encoding.UTF8.GetBytes(zpl);
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) return false;
        try
        {
            // Level 1 selects the DOCINFOW shape, and the RAW data type passes the bytes to the
            // printer unchanged.
            if (StartDocPrinter(printer, 1, new DOCINFOW { pDocName = "DravoVex Barcode", pDataType = "RAW" }) == 0) return false;
            try
            {
                if (!StartPagePrinter(printer)) return false;
                var written = 0;
                var ok = WritePrinter(printer, bytes, bytes.Length, out written);
                // The page is ended even when the write failed, before the outer finally ends the
                // document.
                EndPagePrinter(printer);
                // A partial write counts as failure: 90 of 100 bytes returns false even though
                // WritePrinter reported success.
                return ok && written == bytes.Length;
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
