/*
 * Adds an entry to the chart of accounts for admins. The validator requires a non-empty code of at
 * most 20 characters and a non-empty name of at most 100, and the handler builds a ChartOfAccount
 * from the request, adds it, saves it and returns its Id.
 */
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using FluentValidation;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public class CreateAccountCommandValidator : AbstractValidator<CreateAccountCommand>
{
    public CreateAccountCommandValidator()
    {
        RuleFor(x => x.AccountCode).NotEmpty().MaximumLength(20);
        RuleFor(x => x.AccountName).NotEmpty().MaximumLength(100);
    }
}

public class CreateAccountCommand : IRequest<Guid>
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    /// <summary>
    /// Passed through unchanged; the handler does not check that the parent account exists.
    /// </summary>
    public Guid? ParentAccountId { get; set; }
}

public class CreateAccountCommandHandler : IRequestHandler<CreateAccountCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public CreateAccountCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<Guid> Handle(CreateAccountCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        var account = new ChartOfAccount(
            request.AccountCode,
            request.AccountName,
            request.AccountType,
            request.ParentAccountId
        );

        await _unitOfWork.Repository<ChartOfAccount>().AddAsync(account);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The Id is read only after saving, once the new account has been persisted.
        return account.Id;
    }
}
