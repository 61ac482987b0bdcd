/*
 * Defines a MediatR request that returns a string for processing a return against an invoice,
 * together with the FluentValidation rules it must pass.
 */
using FluentValidation;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

public class ProcessReturnCommandValidator : AbstractValidator<ProcessReturnCommand>
{
    public ProcessReturnCommandValidator()
    {
        RuleFor(x => x.InvoiceId).NotEmpty();
        // Zero is allowed, so a return with no refund still validates, but any negative amount
        // fails.
        RuleFor(x => x.TotalRefundAmount).GreaterThanOrEqualTo(0);
        RuleFor(x => x.AmountPaid).GreaterThanOrEqualTo(0);
        // Both a null list and an empty list fail here.
        RuleFor(x => x.ReturnedItems)
            .NotEmpty()
            .WithMessage("يجب تحديد عنصر واحد على الأقل للإرجاع.");
            
        RuleForEach(x => x.ReturnedItems).ChildRules(item =>
        {
            item.RuleFor(i => i.ItemId).NotEmpty();
            item.RuleFor(i => i.RefundAmount).GreaterThanOrEqualTo(0);
            // Weight is checked only for scrap items, so a scrap item with weight 0 fails while a
            // non-scrap item with weight 0 passes.
            item.When(i => i.IsScrap, () => {
                item.RuleFor(i => i.Weight).GreaterThan(0);
            });
        });
        
        RuleFor(x => x.CustomerName).MaximumLength(100);
        RuleFor(x => x.ReturnReceiptNumber).MaximumLength(50);
    }
}

/// <summary>
/// AmountPaid defaults to 0, which satisfies its validation rule.
/// </summary>
public record ProcessReturnCommand(
    System.Guid InvoiceId,
    string ReturnReceiptNumber,
    List<ReturnedItemInfo> ReturnedItems,
    decimal TotalRefundAmount,
    string CustomerName = "زبون نقدي",
    string PaymentMethod = "نقدي",
    decimal AmountPaid = 0,
    bool IsFullRefund = false
) : IRequest<string>;
