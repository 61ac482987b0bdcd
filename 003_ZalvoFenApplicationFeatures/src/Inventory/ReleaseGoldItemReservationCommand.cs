/*
 * Declares a MediatR request that names one gold item by its barcode, answered with a boolean.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory;

public record ReleaseGoldItemReservationCommand(
    string Barcode
) : IRequest<bool>;
