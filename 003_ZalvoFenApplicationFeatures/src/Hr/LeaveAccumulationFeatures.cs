using MediatR;
using System;
using System.Collections.Generic;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Hr
{
    /// <summary>
    /// These are per-employee balances of overtime hours and vacation days. Hours are decimal and
    /// allow fractions, while vacation days are whole numbers.
    /// </summary>
    public record LeaveAccumulationDto(
        Guid EmployeeId,
        string FullName,
        decimal AccumulatedExtraHours,
        int EarnedVacationDays,
        int UsedVacationDays,
        int AvailableVacationDays
    );

    /// <summary>
    /// الحصول على جميع أرصدة ساعات الإضافي وأيام الإجازات لكل موظف.
    /// </summary>
    public record GetLeaveAccumulationsQuery : IRequest<List<LeaveAccumulationDto>>;

    /// <summary>
    /// تسجيل ساعات إضافي مبذولة لصالح موظف محدد.
    /// </summary>
    public record LogExtraHoursCommand(Guid EmployeeId, decimal HoursToLog) : IRequest<bool>;

    /// <summary>
    /// تسجيل استهلاك موظف لأيام من رصيد الإجازات الخاص به.
    /// </summary>
    public record LogVacationTakenCommand(Guid EmployeeId, int DaysTaken) : IRequest<bool>;
}
