/*
 * Defines the command for declaring a gold item into showroom stock, and its handler. The handler
 * checks the caller's role and opens a serializable transaction. Inside it, the handler builds a
 * GoldItem from a newly generated barcode and the purity derived from the karat, then adds it. It
 * posts an inventory addition to the accounting engine when the weight is positive, then adds an
 * audit entry. Finally it saves and commits. A failure after the transaction opens rolls it back
 * and rethrows, and the returned flag reports whether the save affected any rows.
 */
using MediatR;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Inventory;

public record RecordInventoryDeclarationCommand(
    string ProductName,
    string ItemType,
    int Karat,
    decimal NetWeight,
    int PieceCount,
    string Notes
) : IRequest<bool>;

public class RecordInventoryDeclarationHandler : IRequestHandler<RecordInventoryDeclarationCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;
    private readonly ZalvoFen.Application.Common.Interfaces.IGoldPriceService _goldPriceService;

    public RecordInventoryDeclarationHandler(
        IUnitOfWork unitOfWork, 
        ICurrentUserService currentUserService, 
        IAccountingEngine accountingEngine, 
        ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth,
        ZalvoFen.Application.Common.Interfaces.IGoldPriceService goldPriceService)
    {
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _accountingEngine = accountingEngine;
        _auth = auth;
        _goldPriceService = goldPriceService;
    }

    public async Task<bool> Handle(RecordInventoryDeclarationCommand request, CancellationToken ct)
    {
        // Only Managers can declare inventory
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);

        // This transaction is opened before the try block. A failure while opening it therefore
        // skips the rollback in the catch, while everything from barcode generation onward runs
        // inside it.
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Purity comes from the karat alone and is passed to the GoldItem constructor.
            var purity = ZalvoFen.Domain.Common.GoldHelper.GetPurity(request.Karat);
            var barcode = await ZalvoFen.Application.Common.BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, ct);

            // NetWeight fills two consecutive weight arguments. The piece flag is true only when
            // PieceCount exceeds 1, and a count of 0 or below is stored as 1. For example, 3
            // pieces gives true and 3, while 0 pieces gives false and 1.
            var goldItem = new ZalvoFen.Domain.Entities.GoldItem(
                barcode,
                request.ProductName,
                request.ItemType,
                request.Karat,
                purity,
                request.NetWeight, 
                request.NetWeight, 
                0, 
                0, 
                0, 
                "تصريح داخلي",
                0,
                0,
                request.PieceCount > 1,
                request.PieceCount > 0 ? request.PieceCount : 1,
                ZalvoFen.Domain.Enums.LocationStatus.InShowroom
            );

            await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().AddAsync(goldItem);
            
            // A declaration of 0g or a negative weight still adds the item and its audit entry but
            // skips the accounting engine call.
            if (request.NetWeight > 0)
            {
                await _accountingEngine.RecordInventoryAdditionAsync(goldItem, 0, ct, 0);
            }

            var auditLog = new ZalvoFen.Domain.Entities.AuditLog
            {
                UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? _currentUserService.UserId ?? "System" : _currentUserService.UserName,
                TableName = "GoldItem",
                ActionType = "Inventory Declaration",
                OldValues = "",
                NewValues = $"Declaration: {request.ProductName}, Weight: {request.NetWeight}g, Pieces: {request.PieceCount}, Notes: {request.Notes}"
            };
            await _unitOfWork.Repository<ZalvoFen.Domain.Entities.AuditLog>().AddAsync(auditLog);

            var result = await _unitOfWork.SaveChangesAsync(ct);
            // Success means SaveChangesAsync reported at least one affected row. The transaction
            // is still committed when this is false.
            var success = result > 0;

            await _unitOfWork.CommitTransactionAsync(ct);
            return success;
        }
        catch
        {
            // Any exception from barcode generation, the inserts, the accounting call or the save
            // rolls back all writes made in this transaction and then propagates to the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }
}
