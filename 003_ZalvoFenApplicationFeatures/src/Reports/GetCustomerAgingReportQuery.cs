/*
 * Builds a receivables aging report: the handler finds the receivables account by its code, loads
 * that account's journal lines and groups them by customer id. Each group's dinar balance is
 * spread oldest-first over its lines into age buckets, with gold carried along in proportion, and
 * names come from the customer ledger. Empty rows are dropped and the rest are sorted longest-aged
 * first.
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
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Reports;

public class GetCustomerAgingReportQuery : IRequest<List<CustomerAgingDto>>
{
}

public class CustomerAgingDto
{
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Holds the size of the net dinar balance, so it is never negative; BalanceType gives the
    /// direction.
    /// </summary>
    public decimal BalanceIQD { get; set; }
    public decimal BalanceUSD { get; set; }
    public decimal BalanceGold { get; set; }
    public string BalanceType { get; set; } = "مديونية";
    
    public string DisplayBalance { get; set; } = string.Empty;

    public DateTime? OldestTransactionDate { get; set; }
    /// <summary>
    /// Counted from the group's oldest line, even if that line no longer counts toward the balance.
    /// </summary>
    public int DaysAged { get; set; }
}

public class GetCustomerAgingReportQueryHandler : IRequestHandler<GetCustomerAgingReportQuery, List<CustomerAgingDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetCustomerAgingReportQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<CustomerAgingDto>> Handle(GetCustomerAgingReportQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(Domain.Enums.UserRole.Accountant);
        var now = DateTime.UtcNow;
        
        // Get Receivables (Customers' debts to us)
        var arAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking()
            .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable, cancellationToken); // Trade Debtors
        // Without the account there is nothing to age, so an empty list is returned instead of an
        // error.
        if (arAccount == null) return new List<CustomerAgingDto>();

        // Fetch the account's journal lines; paid amounts net out in each customer's balance.
        var lines = await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
            .Include(l => l.JournalEntry)
            .Where(l => l.AccountId == arAccount.Id)
            .ToListAsync(cancellationToken);

        var customerIds = lines.Where(l => l.EntityId.HasValue).Select(l => l.EntityId!.Value).Distinct().ToList();
        var customers = await _unitOfWork.Repository<CustomerLedger>().Query().AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, cancellationToken);

        // Group by customer to sum balances
        var dtos = lines.GroupBy(l => l.EntityId).Select(g => {
            // Lines without an EntityId form one null-keyed group, and ids with no ledger row also
            // give null here; both get the fallback name and a dash for the phone.
            var counterparty = g.Key.HasValue ? customers.GetValueOrDefault(g.Key.Value) : null;
            // Net position in dinars: positive means the customer owes, negative means
            // an advance paid to the shop.
            var custTotalBalance = g.Sum(l => l.DebitIQD - l.CreditIQD);
            var oldestLine = g.OrderBy(x => x.JournalEntry.EntryDate).First();
            
            decimal remainingForCust = Math.Abs(custTotalBalance);
            var s30 = 0m; var s60 = 0m; var s90 = 0m; var s91 = 0m;
            var b30 = 0m; var b60 = 0m; var b90 = 0m; var b91 = 0m;

            // Oldest first, each line's absolute net amount claims part of the outstanding total
            // until the total is used up. For example, a balance of 150 over a line of 100 from 40
            // days ago and a line of 80 from 10 days ago puts 100 in the 31–60 bucket and 50 in
            // the 0–30 bucket.
            foreach (var l in g.OrderBy(x => x.JournalEntry.EntryDate)) // FIFO Distribution
            {
                if (remainingForCust <= 0) break;
                decimal amt = Math.Abs(l.DebitIQD - l.CreditIQD);
                // Skipping lines with no dinar movement also keeps the division by amt below from
                // dividing by zero.
                if (amt == 0) continue;
                decimal toSettle = Math.Min(amt, remainingForCust);
                
                int days = (int)(now - l.JournalEntry.EntryDate).TotalDays;
                // Gold follows the dinars pro rata: a line of 10 g and 100 dinars that settles 50
                // adds 5 g. Days are truncated, so an entry 30.9 days old counts as 30.
                if (days <= 30) { s30 += toSettle; b30 += (l.DebitGold - l.CreditGold) * (toSettle / amt); }
                else if (days <= 60) { s60 += toSettle; b60 += (l.DebitGold - l.CreditGold) * (toSettle / amt); }
                else if (days <= 90) { s90 += toSettle; b90 += (l.DebitGold - l.CreditGold) * (toSettle / amt); }
                else { s91 += toSettle; b91 += (l.DebitGold - l.CreditGold) * (toSettle / amt); }
                
                remainingForCust -= toSettle;
            }

            var burdenWeight = b30 + b60 + b90 + b91;
            // A zero dinar total gets the advance label, and dollars are a plain net sum outside
            // the FIFO pass.
            var dto = new CustomerAgingDto {
                CustomerId = g.Key ?? Guid.Empty,
                CustomerName = counterparty?.CustomerName ?? "عام / نقدي",
                PhoneNumber = counterparty?.PhoneNumber ?? "—",
                BalanceIQD = s30 + s60 + s90 + s91,
                BalanceUSD = g.Sum(l => l.DebitUSD - l.CreditUSD),
                BalanceGold = Math.Round(burdenWeight, 2),
                BalanceType = custTotalBalance > 0 ? "مديونية" : "مقدم",
                OldestTransactionDate = oldestLine.JournalEntry.EntryDate,
                DaysAged = (int)(now - oldestLine.JournalEntry.EntryDate).TotalDays,
                DisplayBalance = Math.Round(burdenWeight, 2) + " غرام"
            };

            // A row survives the filter only if it has a nonzero dinar or dollar balance or more
            // than a hundredth of a gram of gold.
            return dto;
        }).Where(r => r.BalanceIQD != 0 || r.BalanceUSD != 0 || Math.Abs(r.BalanceGold) > 0.01m).ToList();
        
        return dtos.OrderByDescending(r => r.DaysAged).ToList();
    }
}
