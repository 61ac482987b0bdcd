/*
 * Lets an admin update one chart-of-accounts entry. It loads the entry by id through the unit of
 * work, applies the new name and type, optionally sets its visibility, then saves and returns
 * true.
 */
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Commands;


public class UpdateAccountCommandHandler : IRequestHandler<UpdateAccountCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public UpdateAccountCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(UpdateAccountCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var repo = _unitOfWork.Repository<ChartOfAccount>();
        var acc = await repo.GetByIdAsync(request.Id);
        // An unknown id returns false before anything changes or saves, so callers can tell
        // not-found from success.
        if (acc == null) return false;

        acc.Update(request.AccountName, request.AccountType);
        // Visibility changes only when ToggleHidden has a value; a null leaves it as it was.
        if (request.ToggleHidden.HasValue)
            acc.SetVisibility(request.ToggleHidden.Value);

        _unitOfWork.Repository<ChartOfAccount>().Update(acc);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
