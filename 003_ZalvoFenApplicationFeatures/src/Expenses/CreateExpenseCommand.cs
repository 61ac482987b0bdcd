/*
 * Defines the MediatR message shapes for expenses. Creating returns the new record's Guid,
 * updating and deleting return a bool, and the query returns ExpenseDto rows with every filter
 * optional.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Expenses;

/// <summary>
/// Currency falls back to "IQD" and OriginalAmount to 0 when the caller leaves them out.
/// </summary>
public record ExpenseDto(
    Guid Id,
    string Category,
    decimal Amount,
    DateTime ExpenseDate,
    string? Notes,
    string CreatedBy,
    string Currency = "IQD",
    decimal OriginalAmount = 0
);

public record CreateExpenseCommand(
    string Category,
    decimal Amount,
    DateTime ExpenseDate,
    string? Notes,
    string CreatedBy,
    string Currency = "IQD"
) : IRequest<Guid>;

public record DeleteExpenseCommand(Guid Id) : IRequest<bool>;

public record UpdateExpenseCommand(
    Guid Id,
    string Category,
    decimal Amount,
    DateTime ExpenseDate,
    string? Notes,
    string Currency = "IQD"
) : IRequest<bool>;

public record GetExpensesQuery(
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    string? Category = null
) : IRequest<List<ExpenseDto>>;
