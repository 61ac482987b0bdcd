/*
 * Lists workshops, creates them and pays down their debt, and each request requires the accountant
 * role. The list query reads every workshop untracked and copies each one into a WorkshopDto.
 * Creation builds a Workshop from a name and phone and returns its Id after saving. Paying a debt
 * checks that today is open, loads the workshop, lets the entity reduce its own debt, has the
 * accounting engine record the payment, and saves once at the end.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using ZalvoFen.Application.Features.Accounting;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Application.Features.Workshops;

public record WorkshopDto(Guid Id, string Name, string Phone, decimal TotalGoldWithWorkshop, decimal TotalWaste, decimal AccountBalance);

public record GetWorkshopsQuery : IRequest<List<WorkshopDto>>;

public record CreateWorkshopCommand(string Name, string Phone) : IRequest<Guid>;

public record PayWorkshopDebtCommand(Guid WorkshopId, decimal Amount, string PaymentMethod) : IRequest<bool>;

public class WorkshopHandlers : 
    IRequestHandler<GetWorkshopsQuery, List<WorkshopDto>>,
    IRequestHandler<CreateWorkshopCommand, Guid>,
    IRequestHandler<PayWorkshopDebtCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

    public WorkshopHandlers(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<List<WorkshopDto>> Handle(GetWorkshopsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);
        // AsNoTracking keeps these read-only rows out of the change tracker, and the whole table
        // is loaded before projection, with no filter or paging.
        var workshops = await _unitOfWork.Repository<Workshop>().Query().AsNoTracking().ToListAsync(cancellationToken);
        return workshops.Select(w => new WorkshopDto(w.Id, w.Name, w.Phone, w.TotalGoldWithWorkshop, w.TotalWaste, w.AccountBalance)).ToList();
    }

    public async Task<Guid> Handle(CreateWorkshopCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);
        // This handler does not check the name or phone before passing them to the Workshop
        // constructor.
        var workshop = new Workshop(request.Name, request.Phone);
        await _unitOfWork.Repository<Workshop>().AddAsync(workshop);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return workshop.Id;
    }

    public async Task<bool> Handle(PayWorkshopDebtCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
        var workshop = await _unitOfWork.Repository<Workshop>().GetByIdAsync(request.WorkshopId);
        // A missing workshop is reported before the amount is checked, so an unknown id with an
        // amount of 0 fails on the workshop.
        if (workshop == null) throw new Exception("الورشة غير موجودة.");
        if (request.Amount <= 0) throw new Exception("المبلغ يجب أن يكون أكبر من الصفر.");

        workshop.PayDebt(request.Amount);
        _unitOfWork.Repository<Workshop>().Update(workshop);

        // No explicit transaction is opened here, and the payment method string is passed on
        // unchecked.
        await _accountingEngine.RecordWorkshopPaymentAsync(workshop, request.Amount, request.PaymentMethod, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
