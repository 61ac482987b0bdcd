using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using FluentValidation;
using System.Text.Json;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// The shared schema for the invoice-stock movement audit log.
///
///  • NEW item shipped at creation (action "Sale")
///  • SCRAP taken in exchange (action "ScrapIntoTray")
///
/// Each JSON value of these fields is the full snapshot of that one movement.
/// Keeping the contract here means every reader and writer uses the same shape.
/// </summary>
public static class InvoiceStockMovementLog
{
    /// <summary>
    /// Readers match rows by this name, so renaming it hides rows already written under the old
    /// one.
    /// </summary>
    public const string TableName = "InvoiceStockMovement";
    public const string SaleKind = "Sale";
    public const string ScrapIntoTrayKind = "ScrapIntoTray";

    /// <summary>Capture the item's state in one shot, before the deductions happen.</summary>
    public static (decimal Gross, decimal Net, int Pieces, decimal Cost, LocationStatus Status) Snapshot(GoldItem item) =>
        (item.GrossWeight, item.NetWeight, item.PieceCount, item.PurchasePrice, item.LocationStatus);

    /// <summary>
    /// The movement row.
    ///
    /// The Deducted block is read off the post-deduction ITEM: each deduction is
    /// the snapshot taken before, minus the item as it stands afterwards.
    /// </summary>
    public static InvoiceStockMovement Capture(
        string kind, GoldItem after, (decimal Gross, decimal Net, int Pieces, decimal Cost, LocationStatus Status) before,
        List<Guid> scrapTxIds) =>
        new(kind, after.Id, after.IsBulkItem,
            before.Gross, before.Net, before.Pieces, before.Cost, before.Status,
            before.Gross - after.GrossWeight, before.Net - after.NetWeight,
            before.Pieces - after.PieceCount, before.Cost - after.PurchasePrice, scrapTxIds);

    /// <summary>
    /// The invoice number goes in ActionType, not the movement kind, so rows for one invoice can be
    /// found by that column; the kind travels inside the JSON.
    /// </summary>
    public static AuditLog ToAuditLog(string invoiceNumber, InvoiceStockMovement movement) =>
        new()
        {
            UserId      = "POS",
            TableName   = TableName,
            ActionType  = invoiceNumber,
            NewValues   = JsonSerializer.Serialize(movement),
        };

    /// <summary>
    /// Returns null when the stored JSON is not a valid movement; callers must skip such rows.
    /// </summary>
    public static InvoiceStockMovement? Parse(AuditLog log)
    {
        // A NewValues that fails to parse as JSON yields null instead of throwing, so one
        // malformed row does not abort reading the rest; a null NewValues is passed on unchecked.
        try { return JsonSerializer.Deserialize<InvoiceStockMovement>(log.NewValues!); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Finalizes a POS sale: the items that ship, the customer, the payment
/// (including scrap and per-currency payments) and the session it belongs to.
/// </summary>
public record ProcessSaleCommand(
    string InvoiceNumber,
    List<SaleItemRequest> Items, string? CustomerName, string? CustomerPhone, string? PaymentMethod,
    decimal AmountPaid = 0, decimal DiscountAmount = 0, string InvoiceCurrency = "IQD",
    List<ScrapPaymentRequest>? ScrapPayments = null,
    List<CurrencyPaymentRequest>? CurrencyPayments = null,
    decimal AllowanceAmount = 0,
    // WHICH SESSION THIS SALE IS FOR.
    Guid? SessionId = null
    ) : IRequest<Guid>;


public class ProcessSaleCommandValidator : AbstractValidator<ProcessSaleCommand>
{
    public ProcessSaleCommandValidator()
    {
        // The 50-character cap applies after NotEmpty, so an empty or null number fails first.
        RuleFor(x => x.InvoiceNumber).NotEmpty().MaximumLength(50);
        // Only emptiness is checked here; a null list also fails NotEmpty, while item contents are
        // not validated.
        RuleFor(x => x.Items)
            .NotEmpty()
            .WithMessage("Sale must contain at least one item.");
    }
}
