using System.Windows;
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Brings a piece recorded missing back into stock: the user confirms the piece, an approver signs
/// in (not in single-shop mode, where the signed-in operator restores it), the server reviews the
/// recovery, the user accepts that review, then the recovery runs. Null means nothing was changed.
/// </summary>
public static class InventoryAuditMissingRecoveryWorkflow
{
    public static async Task<InventoryAuditMissingRecoveryReceipt?> RecoverAsync(
        IMediator mediator,
        GoldItem item,
        IInventoryAuditMissingRecoveryPrompt? prompt,
        IInventoryAuditApprovalCredentialPrompt? credentialPrompt,
        bool isSingleShopMode,
        string? sessionNumber)
    {
        prompt ??= new InventoryAuditMissingRecoveryPrompt();
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

        var input = prompt.RequestMeasurement(owner, item);
        if (input is null) return null;
        // A piece found during an audit records that session as the reason.
        if (!string.IsNullOrWhiteSpace(sessionNumber))
            input = new InventoryAuditMissingRecoveryInput(input.Barcode, input.MeasuredGrossWeight,
                $"عُثر على القطعة أثناء الجرد {sessionNumber}");

        // The approver's password is cleared whichever way this method ends.
        using var credentials = isSingleShopMode ? null : credentialPrompt?.RequestCredentials(owner);
        if (!isSingleShopMode && credentials is null) return null;
        var sqlLogin = credentials?.SqlLogin ?? string.Empty;
        var sqlPassword = credentials?.Password!;

        var review = await mediator.Send(new ReviewMissingInventoryAuditItemQuery(
            item.Id, item.RowVersion, input.Barcode, input.MeasuredGrossWeight, sqlLogin, sqlPassword));
        if (!prompt.ConfirmRecovery(owner, item, review, input)) return null;

        return await mediator.Send(new RecoverMissingInventoryAuditItemCommand(
            item.Id,
            item.RowVersion,
            input.Barcode,
            input.MeasuredGrossWeight,
            Guid.NewGuid(),
            input.Reason,
            sqlLogin,
            sqlPassword));
    }

    public static string SuccessMessage(InventoryAuditMissingRecoveryReceipt receipt)
    {
        var accounting = receipt.RecoveryJournalEntryId is not { } journalEntryId
            ? "دون قيد محاسبي"
            : receipt.ReversedPriorLoss
                ? $"وعُكست خسارة الفقد بقيمة {receipt.AmountIQD:N0} د.ع بالقيد {journalEntryId:N}"
                : $"بالقيد {journalEntryId:N}";
        return $"أُعيدت القطعة إلى المخزن {accounting}. رقم الاسترجاع {receipt.RecoveryId:N}.";
    }
}
