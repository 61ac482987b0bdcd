/*
 * Handles admin commands that create, update and delete pricing rules, plus a query that lists
 * them. Each handler calls the role check first and then works through the unit of work's
 * PricingRule repository. The save handler inserts or updates depending on whether an Id is
 * supplied. The delete handler reports through its bool result whether a rule was found. The list
 * query returns every rule, highest Priority first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Settings
{
    // --- Save Pricing Rule Command ---
    public record SavePricingRuleCommand(
        Guid? Id,
        string Name,
        int Karat,
        string ItemType,
        decimal MaxWeight,
        decimal FlatFeePerPiece,
        bool IsActive,
        int Priority
    ) : IRequest<bool>;

    /// <summary>
    /// One handler covers both insert and update, and the presence of Id picks the branch.
    /// </summary>
    public class SavePricingRuleCommandHandler : IRequestHandler<SavePricingRuleCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public SavePricingRuleCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<bool> Handle(SavePricingRuleCommand request, CancellationToken cancellationToken)
        {
            // The role check runs before any read or write, so nothing is loaded for a caller who
            // fails it.
            _auth.RequireRole(UserRole.Admin);
            
            if (request.Id.HasValue)
            {
                var rule = await _unitOfWork.Repository<PricingRule>().Query().FirstOrDefaultAsync(r => r.Id == request.Id.Value, cancellationToken);
                // If no rule has the given Id, nothing changes, yet SaveChangesAsync still runs
                // and the handler returns true.
                if (rule != null)
                {
                    // The loaded entity changes through its own Update method, and no repository
                    // Update call is made. The later SaveChangesAsync is what persists the change.
                    rule.Update(request.Name, request.Karat, request.ItemType, request.MaxWeight, request.FlatFeePerPiece, request.IsActive, request.Priority);
                }
            }
            else
            {
                var newRule = new PricingRule(
                    request.Name,
                    request.Karat,
                    request.ItemType,
                    request.MaxWeight,
                    request.FlatFeePerPiece,
                    request.IsActive,
                    request.Priority
                );
                await _unitOfWork.Repository<PricingRule>().AddAsync(newRule);
            }
            
            // A single save serves both branches, so the insert and the update each persist in one
            // call.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }
    }

    // --- Delete Pricing Rule Command ---
    public record DeletePricingRuleCommand(Guid Id) : IRequest<bool>;

    public class DeletePricingRuleCommandHandler : IRequestHandler<DeletePricingRuleCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public DeletePricingRuleCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<bool> Handle(DeletePricingRuleCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);
            
            var rule = await _unitOfWork.Repository<PricingRule>().Query().FirstOrDefaultAsync(r => r.Id == request.Id, cancellationToken);
            // An unknown Id returns false without saving, so true means a rule was removed and
            // saved.
            if (rule != null)
            {
                _unitOfWork.Repository<PricingRule>().Delete(rule);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return true;
            }
            return false;
        }
    }

    // --- Get Pricing Rules Query ---
    public record GetPricingRulesQuery() : IRequest<List<PricingRule>>;

    public class GetPricingRulesQueryHandler : IRequestHandler<GetPricingRulesQuery, List<PricingRule>>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public GetPricingRulesQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<List<PricingRule>> Handle(GetPricingRulesQuery request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);
            // All rules are loaded with no IsActive filter, ordered so that Priority 10 comes
            // before Priority 5. Rules with equal Priority keep no defined order.
            return await _unitOfWork.Repository<PricingRule>().Query()
                .OrderByDescending(r => r.Priority)
                .ToListAsync(cancellationToken);
        }
    }
}
