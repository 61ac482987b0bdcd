/*
 * Carries the barcode whose origin label GetGoldItemOriginHandler returns.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record GetGoldItemOriginQuery(string Barcode) : IRequest<string>;
