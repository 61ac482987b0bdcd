/*
 * Loads one trade-in receipt and its line items for a cashier and flattens them into
 * TradeInReceiptDetailsDto, or returns null when no receipt has the requested id. The handler
 * checks the role first and then reads the receipt and its items in one query. A second query
 * reads the linked gold items only to learn each one's bulk flag. The fields are then copied
 * across, and the flag is joined onto each line by its gold item id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Sales.Queries;

/// <summary>
/// Receipt header with all of its line items; every money field is copied from the stored receipt
/// and none is recomputed here.
/// </summary>
public class TradeInReceiptDetailsDto
{
    public Guid Id { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public Guid? CustomerId { get; set; }
    public decimal TotalPurchaseValue { get; set; }
    public decimal TotalScrapValue { get; set; }
    public decimal TotalLaborValue { get; set; }
    public decimal NetSettlement { get; set; }
    public decimal AmountPaid { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    
    public List<TradeInReceiptItemDto> Items { get; set; } = new();
}

public class TradeInReceiptItemDto
{
    public Guid Id { get; set; }
    public Guid? GoldItemId { get; set; }
    public string ItemDescription { get; set; } = string.Empty;
    public decimal Weight { get; set; }
    public int Karat { get; set; }
    public decimal Purity { get; set; }
    public decimal Value { get; set; }
    public bool IsIncoming { get; set; }
    /// <summary>
    /// Not stored on the receipt line; it is taken from the linked gold item and is false when the
    /// line has no link or the gold item is not found.
    /// </summary>
    public bool IsBulkItem { get; set; }
}

public record GetTradeInReceiptDetailsQuery(Guid ReceiptId) : IRequest<TradeInReceiptDetailsDto?>;

public class GetTradeInReceiptDetailsQueryHandler : IRequestHandler<GetTradeInReceiptDetailsQuery, TradeInReceiptDetailsDto?>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetTradeInReceiptDetailsQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<TradeInReceiptDetailsDto?> Handle(GetTradeInReceiptDetailsQuery request, CancellationToken cancellationToken)
    {
        // The role check runs before any data is read.
        _auth.RequireRole(UserRole.Cashier);

        var receipt = await _unitOfWork.Repository<TradeInReceipt>().Query()
            .Include(r => r.Items)
            .FirstOrDefaultAsync(r => r.Id == request.ReceiptId, cancellationToken);

        // An unknown id yields null rather than an empty DTO, so callers must handle null.
        if (receipt == null) return null;

        // Only linked lines supply ids, and Distinct means several lines pointing at one gold item
        // add a single entry; an empty list makes the next query match nothing.
        var goldItemIds = receipt.Items.Where(i => i.GoldItemId.HasValue).Select(i => i.GoldItemId!.Value).Distinct().ToList();
        var goldItems = await _unitOfWork.Repository<GoldItem>().Query()
            .Where(g => goldItemIds.Contains(g.Id))
            .ToListAsync(cancellationToken);
            
        // Maps each gold item id to its bulk flag, so every line below is resolved without another
        // query.
        var isBulkDict = goldItems.ToDictionary(g => g.Id, g => g.IsBulkItem);

        return new TradeInReceiptDetailsDto
        {
            Id = receipt.Id,
            ReceiptNumber = receipt.ReceiptNumber,
            TransactionDate = receipt.TransactionDate,
            CustomerName = receipt.CustomerName,
            CustomerId = receipt.CustomerId,
            TotalPurchaseValue = receipt.TotalPurchaseValue,
            TotalScrapValue = receipt.TotalScrapValue,
            TotalLaborValue = receipt.TotalLaborValue,
            NetSettlement = receipt.NetSettlement,
            AmountPaid = receipt.AmountPaid,
            PaymentMethod = receipt.PaymentMethod,
            Items = receipt.Items.Select(i => new TradeInReceiptItemDto
            {
                Id = i.Id,
                GoldItemId = i.GoldItemId,
                ItemDescription = i.ItemDescription,
                Weight = i.Weight,
                Karat = i.Karat,
                Purity = i.Purity,
                Value = i.Value,
                IsIncoming = i.IsIncoming,
                IsBulkItem = i.GoldItemId.HasValue && isBulkDict.ContainsKey(i.GoldItemId.Value) ? isBulkDict[i.GoldItemId.Value] : false
            }).ToList()
        };
    }
}
