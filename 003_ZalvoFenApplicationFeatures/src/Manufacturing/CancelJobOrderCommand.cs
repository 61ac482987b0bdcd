/*
 * MediatR request that cancels one job order by id and returns a boolean.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Manufacturing;

public record CancelJobOrderCommand(Guid OrderId) : IRequest<bool>;
