/*
 * Declares a MediatR request that carries a gold item's barcode and a reason for deleting it,
 * answered with a boolean.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Common;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory;

public record DeleteGoldItemCommand(
    string Barcode,
    string Reason
) : IRequest<bool>;
