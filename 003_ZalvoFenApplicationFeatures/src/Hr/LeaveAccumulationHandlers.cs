/*
 * Serves three admin-only MediatR requests over employee leave balances: one reads every active
 * employee's extra hours and vacation figures, and two change a single employee's balance. Each
 * handler does the role check before touching the shared unit of work. The two write handlers call
 * the entity method first and then SaveChangesAsync, so the change is persisted in one save.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public class LeaveAccumulationHandlers : 
    IRequestHandler<GetLeaveAccumulationsQuery, List<LeaveAccumulationDto>>,
    IRequestHandler<LogExtraHoursCommand, bool>,
    IRequestHandler<LogVacationTakenCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public LeaveAccumulationHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<LeaveAccumulationDto>> Handle(GetLeaveAccumulationsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        var employees = await _unitOfWork.Repository<Employee>().GetAllAsync();
        // The repository returns all employees and inactive ones are dropped in memory. Remaining
        // days is earned minus used, so 15 earned and 4 used gives 11.
        return employees.Where(e => e.IsActive).Select(e => new LeaveAccumulationDto(
            e.Id,
            e.FullName,
            e.AccumulatedExtraHours,
            e.EarnedVacationDays,
            e.UsedVacationDays,
            e.EarnedVacationDays - e.UsedVacationDays
        )).ToList();
    }

    public async Task<bool> Handle(LogExtraHoursCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        var employee = await _unitOfWork.Repository<Employee>().GetByIdAsync(request.EmployeeId);
        // An inactive employee is rejected the same way as a missing one, so their balances cannot
        // be changed through this path.
        if (employee == null || !employee.IsActive) throw new Exception("Employee not found or inactive.");

        employee.AddExtraHours(request.HoursToLog);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<bool> Handle(LogVacationTakenCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        var employee = await _unitOfWork.Repository<Employee>().GetByIdAsync(request.EmployeeId);
        if (employee == null || !employee.IsActive) throw new Exception("Employee not found or inactive.");

        employee.TakeVacation(request.DaysTaken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
