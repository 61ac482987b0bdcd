/*
 * MediatR request recording received items and waste weight for one order, answered with a Guid.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Manufacturing;

public record ReceiveJobOrderCommand(
    Guid OrderId,
    List<ManufacturingReceiptItemDto> ReceivedItems,
    decimal WasteWeight
) : IRequest<Guid>;
