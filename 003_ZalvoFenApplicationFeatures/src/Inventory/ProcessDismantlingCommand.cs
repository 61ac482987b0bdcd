/*
 * Dismantles gold pieces by barcode. The handler, limited to the vault-manager role, loads the
 * listed pieces still in the vault or showroom, marks each sold, and posts each one's conversion
 * to scrap through the accounting engine. Status changes and postings share one unit-of-work
 * transaction and are written by a single save before commit. It answers false when no listed
 * piece qualifies and true once the commit succeeds.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory;

public record ProcessDismantlingCommand(List<string> Barcodes, string Notes) : IRequest<bool>;

public class ProcessDismantlingCommandHandler : IRequestHandler<ProcessDismantlingCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public ProcessDismantlingCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(ProcessDismantlingCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.VaultManager);

        var validStatuses = new[] { 
            ZalvoFen.Domain.Enums.LocationStatus.InVault, 
            ZalvoFen.Domain.Enums.LocationStatus.InShowroom 
        };

        // The barcode filter runs in the database and the status filter in memory, so unknown
        // barcodes and pieces elsewhere are dropped silently, and a repeated barcode still yields
        // its piece once.
        var validItems = (await _unitOfWork.Repository<GoldItem>().Query().Where(i => request.Barcodes.Contains(i.Barcode)).ToListAsync(cancellationToken))
            .Where(i => validStatuses.Contains(i.LocationStatus)).ToList();
        // Returning here opens no transaction, so nothing is changed.
        if (validItems.Count == 0) return false;

        // The pieces and their postings commit or roll back together, so a failed save leaves no
        // posting for pieces still in stock.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            foreach (var item in validItems)
            {
                item.MarkAsSold();
                _unitOfWork.Repository<GoldItem>().Update(item);
            }

            // Each piece's net weight moves from inventory to the scrap vault at its own karat,
            // and its labour (per gram) and stone value are written off.
            foreach (var item in validItems)
            {
                // Labour is passed as a total: a 10 g piece at 5 per gram sends 50, while stone
                // cost passes unchanged.
                await _accountingEngine.RecordInventoryToScrapConversionAsync(
                    item.Barcode, item.NetWeight, item.Karat, item.Purity,
                    item.LaborCost * item.NetWeight, item.StoneCost, cancellationToken);
            }

            // One save after both loops writes the status updates inside the open transaction,
            // before commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            // Rethrowing after the rollback hands the original exception to the caller.
            throw;
        }

        return true;
    }
}
