/*
 * MediatR request carrying the details for turning scrap into an inventory item, answered with a
 * bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.ScrapVault;

public record ConvertScrapToInventoryCommand(
    string ProductName,
    int Karat,
    decimal Purity,
    decimal Weight,
    string ItemType,
    decimal LaborCost,
    Guid? SourcePurchaseItemId,
    Guid? TargetTrayId
) : IRequest<bool>;
