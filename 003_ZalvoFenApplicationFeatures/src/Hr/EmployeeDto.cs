/*
 * Immutable record carrying an employee's profile, pay and current loan balance for reading.
 */
namespace ZalvoFen.Application.Features.Hr;

public record EmployeeDto(
    Guid Id,
    string FullName,
    string Username,
    string JobRole,
    string Phone,
    string NationalId,
    decimal BaseSalary,
    bool IsActive,
    decimal CurrentLoanBalance
);
