/*
 * Parameterless MediatR request whose handler returns the employee list as EmployeeDto records.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public record GetEmployeesQuery : IRequest<List<EmployeeDto>>;
