using System.Windows;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

/// <summary>Modal prompts for bringing a missing piece or part of a tray shortage back into stock.</summary>
public interface IInventoryAuditMissingRecoveryPrompt
{
    bool ConfirmTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage);
    int? PromptTrayRecoveryPieces(Window? owner, InventoryAuditTrayShortage shortage);
    /// <summary>The accepted piece count and weight, or null when cancelled.</summary>
    (int Count, decimal Weight)? PromptTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage);
    /// <summary>Null when the user does not confirm the piece.</summary>
    InventoryAuditMissingRecoveryInput? RequestMeasurement(Window? owner, GoldItem item);
    /// <summary>Shows the server's review of the recovery; true only when the user accepts it.</summary>
    bool ConfirmRecovery(Window? owner, GoldItem item, InventoryAuditMissingRecoveryReview review, InventoryAuditMissingRecoveryInput input);
}
