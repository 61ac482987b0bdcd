/*
 * MediatR command carrying new-employee details, including a password, which its handler answers
 * with a Guid.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public record RegisterEmployeeCommand(
    string FullName,
    string Username,
    string Password,
    string JobRole,
    string Phone,
    string NationalId,
    decimal BaseSalary
) : IRequest<Guid>;
