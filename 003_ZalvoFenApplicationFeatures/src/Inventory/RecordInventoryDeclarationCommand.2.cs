/*
 * Records an internally declared gold item, for managers only, inside one serializable
 * transaction. The handler derives purity from the karat, generates a barcode and creates the item
 * with net weight also used as gross weight, zero costs and a fixed supplier label. It posts an
 * inventory addition with no carried labor when the weight is positive, adds an audit entry, saves
 * and commits. Any exception rolls back and is rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Common;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Data;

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
    private readonly Features.Accounting.IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;
    private readonly IGoldPriceService _goldPriceService;

    public RecordInventoryDeclarationHandler(
        IUnitOfWork unitOfWork, 
        ICurrentUserService currentUserService,
        Features.Accounting.IAccountingEngine accountingEngine,
        IAuthorizationService auth,
        IGoldPriceService goldPriceService)
    {
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _accountingEngine = accountingEngine;
        _auth = auth;
        _goldPriceService = goldPriceService;
    }

    public async Task<bool> Handle(RecordInventoryDeclarationCommand request, CancellationToken ct)
    {
        _auth.RequireRole(Domain.Enums.UserRole.Manager);
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Purity is not part of the request; it is looked up from the karat.
            var purity = GoldHelper.GetPurity(request.Karat);
            // The barcode is generated inside the transaction, so a concurrent declaration cannot
            // claim the same value before this one commits.
            string barcode = await BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, ct);

            var item = new Domain.Entities.GoldItem(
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
                request.PieceCount > 0 ? request.PieceCount : 1);

            await _unitOfWork.Repository<Domain.Entities.GoldItem>().AddAsync(item);

            // Record in Accounting Ledger to track the cost basis of the new inventory
            if (request.NetWeight > 0)
            {
                await _accountingEngine.RecordInventoryAdditionAsync(item, 0, ct);
            }
            
            // Audit Log
            var log = new Domain.Entities.AuditLog
            {
                UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? _currentUserService.UserId ?? "System" : _currentUserService.UserName,
                TableName = nameof(Domain.Entities.GoldItem),
                ActionType = "Inventory Declaration",
                OldValues = "",
                NewValues = $"Declaration: {request.ProductName}, Weight: {request.NetWeight}g, Pieces: {request.PieceCount}, Notes: {request.Notes}"
            };
            await _unitOfWork.Repository<Domain.Entities.AuditLog>().AddAsync(log);

            int rows = await _unitOfWork.SaveChangesAsync(ct);
            // The commit happens even when no rows were written; the caller only sees false in
            // that case.
            bool result = rows > 0;
            await _unitOfWork.CommitTransactionAsync(ct);
            return result;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }
}
