/*
 * Defines an immutable record that describes one stock movement of an item caused by an invoice.
 */
using System.Text.Json;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Each stock figure (gross, net, pieces, purchase price) appears twice: once as its value before
/// the movement and once as the amount removed. ScrapVaultTransactionIds links any related scrap
/// vault transactions.
/// </summary>
public record InvoiceStockMovement(
    string Kind,
    Guid ItemId,
    bool IsBulkItem,
    decimal GrossBefore,
    decimal NetBefore,
    int PiecesBefore,
    decimal PurchasePriceBefore,
    LocationStatus StatusBefore,
    decimal GrossRemoved,
    decimal NetRemoved,
    int PiecesRemoved,
    decimal PurchasePriceRemoved,
    List<Guid> ScrapVaultTransactionIds);
