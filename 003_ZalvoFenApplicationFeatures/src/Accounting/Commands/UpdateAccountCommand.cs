/*
 * Command carrying an account's new name and type and an optional hidden toggle, validated for a
 * non-empty Id and a name of at most 100 characters.
 */
using MediatR;
using FluentValidation;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public class UpdateAccountCommand : IRequest<bool>
{
    public Guid Id { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public bool? ToggleHidden { get; set; }
}

public class UpdateAccountCommandValidator : AbstractValidator<UpdateAccountCommand>
{
    public UpdateAccountCommandValidator()
    {
        // On a Guid, NotEmpty rejects Guid.Empty.
        RuleFor(x => x.Id).NotEmpty();
        RuleFor(x => x.AccountName).NotEmpty().MaximumLength(100);
    }
}
