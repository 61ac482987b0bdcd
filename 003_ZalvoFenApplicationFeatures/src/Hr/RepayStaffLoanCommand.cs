/*
 * MediatR command naming an employee and a repayment amount, which its handler answers with a
 * bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public record RepayStaffLoanCommand(
    Guid EmployeeId,
    decimal RepaymentAmount
) : IRequest<bool>;
