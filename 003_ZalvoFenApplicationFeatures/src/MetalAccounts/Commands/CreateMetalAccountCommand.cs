/*
 * Creates a metal account through MediatR. A FluentValidation validator checks the command's name,
 * type and karat. The handler requires the Admin role, builds a MetalAccount from the command,
 * adds it through the unit of work's repository, saves, and returns the new entity's Id. The Id is
 * read after SaveChangesAsync, so it is the value the entity holds once saved.
 */
using FluentValidation;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.MetalAccounts.Commands;

public record CreateMetalAccountCommand(
    string AccountName,
    string AccountType,
    decimal InitialCurrencyBalance,
    decimal InitialGoldWeightBalance,
    int Karat,
    decimal Purity) : IRequest<Guid>;

public class CreateMetalAccountCommandValidator : AbstractValidator<CreateMetalAccountCommand>
{
    public CreateMetalAccountCommandValidator()
    {
        RuleFor(x => x.AccountName).NotEmpty().MaximumLength(100);
        RuleFor(x => x.AccountType).NotEmpty();
        // Only Karat gets a range check here; Purity and both initial balances reach the
        // MetalAccount constructor unchecked.
        RuleFor(x => x.Karat).GreaterThan(0);
    }
}

public class CreateMetalAccountHandler : IRequestHandler<CreateMetalAccountCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    public CreateMetalAccountHandler(IUnitOfWork unitOfWork, IAuthorizationService auth) { _unitOfWork = unitOfWork; _auth = auth; }

    public async Task<Guid> Handle(CreateMetalAccountCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        // The constructor takes karat and purity before the two initial balances, which is not the
        // record's parameter order.
        var account = new MetalAccount(request.AccountName, request.AccountType, request.Karat, request.Purity, request.InitialCurrencyBalance, request.InitialGoldWeightBalance);
        await _unitOfWork.Repository<MetalAccount>().AddAsync(account);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return account.Id;
    }
}
