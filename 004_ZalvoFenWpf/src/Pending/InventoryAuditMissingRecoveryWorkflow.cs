// PENDING (issue 8): placeholder until the real implementation lands.
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

public static class InventoryAuditMissingRecoveryWorkflow
{
    public static Task<InventoryAuditMissingRecoveryReceipt?> RecoverAsync(
        IMediator mediator,
        GoldItem item,
        IInventoryAuditMissingRecoveryPrompt? prompt,
        IInventoryAuditApprovalCredentialPrompt? credentialPrompt,
        bool isSingleShopMode,
        string? sessionNumber)
        => throw new NotImplementedException("issue 8");

    public static string SuccessMessage(InventoryAuditMissingRecoveryReceipt receipt)
        => throw new NotImplementedException("issue 8");
}
