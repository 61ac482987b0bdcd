/*
 * MediatR request carrying tray weights, pieces and labor cost; the default gold source matches
 * the handler's supplier-purchase literal.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record AddToTrayCommand(
    Guid TrayId,
    decimal GrossWeight,
    decimal NetWeight,
    int AddedPieces,
    decimal AddedLaborCost = 0,
    string GoldSource = "مشتريات من مورد (جديد)") : IRequest<bool>;
