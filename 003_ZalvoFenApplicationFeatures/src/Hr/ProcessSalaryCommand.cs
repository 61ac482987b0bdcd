/*
 * Request to pay one employee's salary plus an extra bonus, which the handler requires to be
 * non-negative.
 */
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;

namespace ZalvoFen.Application.Features.Hr
{
    public record ProcessSalaryCommand(Guid EmployeeId, decimal ExtraBonus) : IRequest<bool>;
}
