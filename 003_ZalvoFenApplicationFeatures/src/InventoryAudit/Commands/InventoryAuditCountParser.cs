/*
 * Parses a count typed in the current culture's format, and accepts it only when it is a whole
 * number of zero or more.
 */
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public static class InventoryAuditCountParser
{
    /// <summary>
    /// A negative number fails even though int.TryParse succeeds, and count then still holds that
    /// negative value.
    /// </summary>
    public static bool TryParse(
        string? input,
        out int count)
        => int.TryParse(
               input,
               System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.CurrentCulture,
               out count)
           && count >= 0;

}
