// PENDING (issue 8): placeholder until the real implementation lands.
using System.Windows;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

public interface IInventoryAuditMissingRecoveryPrompt
{
    bool ConfirmTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage);
    int? PromptTrayRecoveryPieces(Window? owner, InventoryAuditTrayShortage shortage);
    (int Count, decimal Weight)? PromptTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage);
    InventoryAuditMissingRecoveryInput? RequestMeasurement(Window? owner, GoldItem item);
    bool ConfirmRecovery(Window? owner, GoldItem item, InventoryAuditMissingRecoveryReview review, InventoryAuditMissingRecoveryInput input);
}
