/*
 * Handles partner commands and queries in one MediatR handler class. Every command requires the
 * Admin role. Commands that move money check the daily-closure guard and open a serializable
 * non-inventory transaction. They then change the Partner entity, post a matching entry through
 * the accounting engine, save and commit; on any exception they roll back and rethrow. The info
 * update saves without a transaction, and the two queries read untracked rows and map them to
 * PartnerDto without a role check.
 */
using FluentValidation;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Partners;

public record GetAllPartnersQuery(string? SearchText = null) : IRequest<List<PartnerDto>>;
public record GetPartnerByIdQuery(Guid Id) : IRequest<PartnerDto?>;


/// <summary>
/// All seven handlers share the same unit of work, accounting engine and authorization service
/// fields.
/// </summary>
public class PartnerHandlers : IRequestHandler<CreatePartnerCommand, Guid>,
                               IRequestHandler<UpdatePartnerCommand, bool>,
                               IRequestHandler<RecordPartnerWithdrawalCommand, bool>,
                               IRequestHandler<RecordPartnerDepositCommand, bool>,
                               IRequestHandler<DistributeProfitCommand, bool>,
                               IRequestHandler<GetAllPartnersQuery, List<PartnerDto>>,
                               IRequestHandler<GetPartnerByIdQuery, PartnerDto?>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public PartnerHandlers(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<Guid> Handle(CreatePartnerCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        // The guard runs only when capital is nonzero, so a zero-capital partner can be created
        // without checking the day; negative capital still triggers the guard.
        if (request.CapitalBalance != 0m)
            await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var partner = new Partner(request.FullName, request.Phone, request.OwnershipPercentage, request.CapitalBalance);
            await _unitOfWork.Repository<Partner>().AddAsync(partner);

            // Only positive capital posts a journal entry, while the Partner constructor still
            // receives the raw CapitalBalance, negative values included.
            if (request.CapitalBalance > 0)
            {
                await _accountingEngine.RecordPartnerCapitalAsync(partner, request.CapitalBalance, ct);
            }

            // Saving inside the open transaction, before the commit, means the new partner and any
            // capital entry become durable together at commit.
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return partner.Id;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<bool> Handle(UpdatePartnerCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        var partner = await _unitOfWork.Repository<Partner>().GetByIdAsync(request.Id);
        if (partner == null) return false;

        partner.UpdateInfo(request.FullName, request.Phone, request.OwnershipPercentage);
        _unitOfWork.Repository<Partner>().Update(partner);

        // There is no transaction or closure check here; false means either the partner was
        // missing or SaveChangesAsync wrote no rows.
        var saved = await _unitOfWork.SaveChangesAsync(ct);
        return saved > 0;
    }

    public async Task<bool> Handle(RecordPartnerWithdrawalCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var partner = await _unitOfWork.Repository<Partner>().GetByIdAsync(request.PartnerId);
            // Returning here rolls back the open transaction before leaving the try.
            if (partner == null)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return false;
            }

            // 1. Update the relational object balance.
            partner.WithdrawFromCurrentAccount(request.AmountIQD);

            // 2. Post the financial journal entry for the partner.
            await _accountingEngine.RecordPartnerWithdrawalAsync(partner, request.AmountIQD, request.Notes, ct);

            // 3. Save the tracked changes and commit the transaction.
            var saved = await _unitOfWork.SaveChangesAsync(ct);
            // The commit below still runs when no row was written, and the boolean only reports
            // whether SaveChangesAsync wrote anything.
            var anyRowWritten = saved > 0;

            await _unitOfWork.CommitTransactionAsync(ct);
            return anyRowWritten;
        }
        catch
        {
            // Any exception, including one from the entity's withdrawal method or the accounting
            // engine, rolls back and reaches the caller instead of becoming false.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<bool> Handle(RecordPartnerDepositCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var partner = await _unitOfWork.Repository<Partner>().GetByIdAsync(request.PartnerId);
            if (partner == null)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return false;
            }

            // Same order as the withdrawal handler: entity balance first, then the journal entry,
            // then save and commit.
            partner.AddToCurrentAccount(request.AmountIQD);
            await _accountingEngine.RecordPartnerDepositAsync(partner, request.AmountIQD, request.Notes, ct);

            var saved = await _unitOfWork.SaveChangesAsync(ct);
            var anyRowWritten = saved > 0;

            await _unitOfWork.CommitTransactionAsync(ct);
            return anyRowWritten;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<bool> Handle(DistributeProfitCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var activePartners = await _unitOfWork.Repository<Partner>().Query()
                .Where(p => p.IsActive)
                .ToListAsync(ct);

            // With no active partners there is nothing to distribute, so the transaction is rolled
            // back and false returned.
            if (!activePartners.Any())
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return false;
            }

            // Shares are normalized by the active partners' total ownership, so percentages need
            // not sum to 100.
            var totalOwnership = activePartners.Sum(p => p.OwnershipPercentage);
            if (totalOwnership <= 0) // Can't divide
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return false;
            }

            foreach (var partner in activePartners)
            {
                // Example: ownerships 30 and 20 give a total of 50, and a profit of 1000 splits
                // into 1000 × 30/50 = 600 and 1000 × 20/50 = 400.
                var share = request.TotalProfitIQD * (partner.OwnershipPercentage / totalOwnership);
                // Zero or negative shares, from zero ownership or a non-positive total profit, are
                // skipped, leaving that partner unchanged and with no entry.
                if (share <= 0) continue;

                // 1. Update the relational object
                partner.AddProfitShare(share);

                // 2. Accounting: record the profit distribution entry
                await _accountingEngine.RecordProfitDistributionAsync(partner, share, request.PeriodStart, request.PeriodEnd, ct);
            }

            // If every share was skipped, nothing is saved, the empty transaction is still
            // committed and the method returns false.
            var saved = await _unitOfWork.SaveChangesAsync(ct);
            var anyRowWritten = saved > 0;

            await _unitOfWork.CommitTransactionAsync(ct);
            return anyRowWritten;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<List<PartnerDto>> Handle(GetAllPartnersQuery request, CancellationToken ct)
    {
        // Rows are only projected into DTOs and never saved, so change tracking is turned off.
        var query = _unitOfWork.Repository<Partner>().Query().AsNoTracking();

        // Blank or whitespace search text returns every partner; otherwise a partner matches when
        // the text appears in its name or its phone.
        if (!string.IsNullOrWhiteSpace(request.SearchText))
        {
            query = query.Where(x => x.FullName.Contains(request.SearchText) || x.Phone.Contains(request.SearchText));
        }

        // Ordering and projection are part of the query, so the sorted DTO columns are selected
        // directly instead of loading full entities.
        return await query.OrderBy(x => x.FullName)
            .Select(x => new PartnerDto(x.Id, x.FullName, x.Phone,
                x.OwnershipPercentage, x.CapitalBalance, x.IsActive,
                x.CurrentAccountBalance, x.ProfitShareDue))
            .ToListAsync(ct);
    }

    public async Task<PartnerDto?> Handle(GetPartnerByIdQuery request, CancellationToken ct)
    {
        var partner = await _unitOfWork.Repository<Partner>().Query()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id, ct);

        // An unknown id yields null rather than an exception.
        if (partner == null) return null;

        return new PartnerDto(partner.Id, partner.FullName, partner.Phone,
            partner.OwnershipPercentage, partner.CapitalBalance, partner.IsActive,
            partner.CurrentAccountBalance, partner.ProfitShareDue);
    }
}
