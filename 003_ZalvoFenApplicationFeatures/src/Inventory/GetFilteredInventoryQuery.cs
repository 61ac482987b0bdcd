/*
 * MediatR request for a GoldItem list, with optional karat and status values and a bulk-only flag
 * off by default.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record GetFilteredInventoryQuery(
    int? Karat = null,
    LocationStatus? Status = null,
    bool IncludeOnlyBulk = false) : IRequest<List<GoldItem>>;
