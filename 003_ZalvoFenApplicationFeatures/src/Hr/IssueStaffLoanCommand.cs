/*
 * MediatR command naming an employee and a loan amount, which its handler answers with a bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public record IssueStaffLoanCommand(
    Guid EmployeeId,
    decimal LoanAmount
) : IRequest<bool>;
