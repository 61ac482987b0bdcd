/*
 * Declares a request for expense totals and counts per category between two dates, and the summary
 * row returned.
 */
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Expenses;

public record GetExpenseCategorySummaryQuery(DateTime StartDate, DateTime EndDate) : IRequest<List<CategorySummaryDto>>;
public record CategorySummaryDto(string Category, decimal TotalAmount, int Count);
