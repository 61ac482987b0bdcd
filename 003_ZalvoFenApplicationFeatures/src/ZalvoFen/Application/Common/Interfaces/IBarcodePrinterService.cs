/*
 * Printing contract for gold item tags under a store name, with an optional printer and sticker
 * layout, returning a success flag and a message.
 */
using ZalvoFen.Application.Features.Inventory;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IBarcodePrinterService
{
    Task<(bool success, string message)> PrintTagsAsync(IEnumerable<ZalvoFen.Application.Features.Inventory.GoldItemDto> items, string storeName, string? printerName, ZalvoFen.Application.Features.Inventory.StickerLayout? layout = null);
}
