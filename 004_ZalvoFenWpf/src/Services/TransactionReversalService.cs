/*
 * Reverses a journal entry through an interactive flow: reject an empty id, ask for confirmation,
 * require a reason, then send a ReverseJournalEntryCommand through MediatR. Every outcome is
 * reported to the user through the message box service, and the method returns true only when the
 * command completes without throwing.
 */
using System;
using System.Threading.Tasks;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Wpf.Helpers;
using MediatR;

namespace ZalvoFen.Wpf.Services;

/// <inheritdoc />
public class TransactionReversalService : ITransactionReversalService
{
    private readonly IMediator _mediator;
    private readonly IMessageBoxService _messageBox;

    public TransactionReversalService(IMediator mediator, IMessageBoxService messageBox)
    {
        _mediator = mediator;
        _messageBox = messageBox;
    }

    public async Task<bool> ReverseAsync(Guid journalEntryId, string movementDescription)
    {
        if (journalEntryId == Guid.Empty)
        {
            _messageBox.ShowWarning("لا يمكن إلغاء هذه الحركة.", "تنبيه");
            return false;
        }

        if (!_messageBox.Confirm(
                "هل تريد إلغاء الحركة التالية؟\n\n" + movementDescription +
                "\n\nسيتم إنشاء قيد عكسي ولن يُحذف القيد الأصلي.",
                "تأكيد إلغاء الحركة"))
        {
            return false;
        }

        // A null result means the prompt was cancelled, so the method stops silently. Blank or
        // whitespace input is rejected below with a warning.
        var reason = _messageBox.Prompt("أدخل سبب الإلغاء:", "سبب الإلغاء", "");
        if (reason == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            _messageBox.ShowWarning("يجب إدخال سبب الإلغاء.", "تنبيه");
            return false;
        }

        try
        {
            // The reason is trimmed, so surrounding spaces in the user's input are not stored.
            await _mediator.Send(new ReverseJournalEntryCommand(journalEntryId, reason.Trim()));
            _messageBox.ShowInfo("تم إلغاء الحركة بنجاح.", "نجاح");
            return true;
        }
        catch (InvalidOperationException ex)
        {
            _messageBox.ShowWarning(UserErrorMessages.From(ex, "TransactionReversal"), "تنبيه");
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            _messageBox.ShowError(UserErrorMessages.From(ex, "TransactionReversal"), "صلاحيات غير كافية");
            return false;
        }
        catch (Exception)
        {
            _messageBox.ShowError("حدث خطأ أثناء إلغاء الحركة. يرجى المحاولة مرة أخرى.", "خطأ");
            return false;
        }
    }
}
