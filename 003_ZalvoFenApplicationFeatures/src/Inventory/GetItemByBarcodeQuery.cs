/*
 * MediatR request carrying one barcode string, answered with a GoldItem or null.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record GetItemByBarcodeQuery(string Barcode) : IRequest<GoldItem?>;
