using System;

namespace ZalvoFen.Domain.Common
{
    /// <summary>
    /// Shared barcode utility used by every entry that creates inventory items,
    /// so every item gets the same barcode format.
    /// </summary>
    public static class BarcodeGenerator
    {
        /// <summary>
        /// Short 8-digit barcode for inventory items.
        /// </summary>
        public static string GenerateShortBarcode()
        {
            // Upper bound is exclusive, so values range 10000000–99999998; uniqueness is not
            // guaranteed.
            return Random.Shared.Next(10000000, 99999999).ToString();
        }
    }
}
