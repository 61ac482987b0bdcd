using MediatR;

namespace ZalvoFen.Application.Features.Vault;

/// <summary>
/// Command for a manual deposit to or withdrawal from a vault account.
/// </summary>
public record ProcessManualVaultTransactionCommand(
    decimal Amount,
    string Currency,
    bool IsDeposit,
    string Category,
    string Description,
    string VaultAccountName = "الخزنة الرئيسية",
    Guid? EntityId = null) : IRequest<bool>;
