using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory;

/// <summary>
/// Supplier labour cost notes for an inventory line. Values cross the
/// MediatR boundary on the records; this helper carries the
/// reconcile/attach mechanics.
/// </summary>
internal static class SupplierLaborNotes
{
    /// <summary>
    /// Null means no change requested; zero with no currency means cleared. Anything else must pass
    /// the domain guard.
    /// </summary>
    public static void ValidateRequest(decimal? amount, string? currency)
    {
        // An explicit zero with no currency is the "cleared" form; only run
        // the domain guard when there is a real amount to store.
        if (amount is null)
        {
            return;
        }

        if (amount == 0m && string.IsNullOrEmpty(currency))
        {
            return;
        }

        GoldItemSupplierLabor.Validate(amount.Value, currency!);
    }

    public static async Task UpsertAsync(
        IUnitOfWork unitOfWork,
        Guid goldItemId,
        decimal? amount,
        string? currency,
        CancellationToken ct)
    {
        // A null amount leaves any stored note untouched, including a soft-deleted one.
        if (amount is null)
        {
            return;
        }

        ValidateRequest(amount, currency);

        // Query filters are ignored so a soft-deleted note is found and revived rather than
        // duplicated.
        var existing = await unitOfWork.Repository<GoldItemSupplierLabor>().Query()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.GoldItemId == goldItemId, ct);

        if (existing is null)
        {
            // A zero or cleared amount with no stored note creates nothing.
            if (amount > 0m)
            {
                await unitOfWork.Repository<GoldItemSupplierLabor>()
                    .AddAsync(new GoldItemSupplierLabor(goldItemId, amount.Value, currency!));
            }

            return;
        }

        // A missing or invalid currency keeps the stored one, so an amount-only edit such as zero
        // with no currency still updates.
        var resolvedCurrency = GoldItemSupplierLabor.IsValidCurrency(currency)
            ? currency!
            : existing.Currency;

        // Only touch the note when something changed, so an unchanged
        // resubmission leaves it alone. A soft-deleted note is revived too,
        // so setting the amount again restores it.
        if (existing.Amount != amount.Value || existing.Currency != resolvedCurrency || existing.IsDeleted)
        {
            existing.Update(amount.Value, resolvedCurrency);
        }
    }

    /// <summary>Batch-load supplier notes for display rows.</summary>
    public static async Task AttachAsync(
        IUnitOfWork unitOfWork,
        IQueryable<GoldItem> itemsQuery,
        IReadOnlyCollection<GoldItem> items,
        CancellationToken ct)
    {
        if (items.Count == 0)
        {
            return;
        }

        try
        {
            // Only positive amounts are shown; a zeroed note reads as no note.
            var notes = await unitOfWork.Repository<GoldItemSupplierLabor>().Query()
                .AsNoTracking()
                .Where(l => l.Amount > 0m)
                .Join(itemsQuery,
                    l => l.GoldItemId,
                    g => g.Id,
                    (l, g) => new { l.GoldItemId, l.Amount, l.Currency })
                .ToListAsync(ct);

            var byItem = new Dictionary<Guid, (decimal Amount, string Currency)>();
            foreach (var n in notes)
            {
                // If several notes share an item, the last one read wins.
                byItem[n.GoldItemId] = (n.Amount, n.Currency);
            }

            foreach (var item in items)
            {
                if (byItem.TryGetValue(item.Id, out var note))
                {
                    item.AttachSupplierLaborNote(note.Amount, note.Currency);
                }
                else
                {
                    // Items without a note are reset explicitly so stale values are never
                    // displayed.
                    item.AttachSupplierLaborNote(null, null);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates; every other failure leaves the items as they were.
            throw;
        }
        catch
        {
            // The note is best-effort display metadata.
        }
    }
}
