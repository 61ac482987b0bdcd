/*
 * Draws random short barcodes and returns the first one that no GoldItem in the database already
 * has.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Common;


/// <summary>
/// Generates a short barcode that no gold item in the database uses yet.
/// </summary>
public static class BarcodeHelper
{
    public static async Task<string> GenerateUniqueBarcodeAsync(
        IUnitOfWork unitOfWork,
        CancellationToken cancellationToken = default)
    {
        // If all 50 draws match existing barcodes, the method throws instead of looping forever.
        const int maxAttempts = 50;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            var barcode = ZalvoFen.Domain.Common.BarcodeGenerator.GenerateShortBarcode();
            // Each draw costs one AnyAsync database query that checks whether any gold item
            // already holds this exact barcode.
            var exists = await unitOfWork.Repository<GoldItem>()
                .Query().AnyAsync(x => x.Barcode == barcode, cancellationToken);
            if (!exists)
                return barcode;
        }

        throw new InvalidOperationException("Failed to generate a unique barcode after maximum attempts.");
    }
}
