/*
 * Closes a fiscal year by its id for admins only: the handler checks the role, asks the accounting
 * engine to close the year and then saves the unit of work so the engine's changes are persisted.
 * It returns true whenever nothing throws, so a failed role check or engine error shows up as an
 * exception rather than as false.
 */
using MediatR;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public class CloseFiscalYearCommand : IRequest<bool>
{
    public string FiscalYearId { get; set; }

    public CloseFiscalYearCommand(string fiscalYearId)
    {
        FiscalYearId = fiscalYearId;
    }
}

public class CloseFiscalYearCommandHandler : IRequestHandler<CloseFiscalYearCommand, bool>
{
    private readonly IAccountingEngine _accountingEngine;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public CloseFiscalYearCommandHandler(IAccountingEngine accountingEngine, IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _accountingEngine = accountingEngine;
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(CloseFiscalYearCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        await _accountingEngine.CloseFiscalYearAsync(request.FiscalYearId, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
