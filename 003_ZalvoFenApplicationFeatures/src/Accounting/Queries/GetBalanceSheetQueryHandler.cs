/*
 * Builds a balance sheet from journal entry lines, optionally cut off at a date. Handle checks the
 * caller's role first. It then runs one grouped query that totals debits and credits per asset,
 * liability and equity account in four currencies, and turns each total into a signed balance
 * placed in the matching section. A second grouped query totals revenue and expense lines by
 * account type, and their difference is appended to equity as one extra row. Both queries use the
 * same date filter, so that row covers the same period as the account rows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Queries
{
    public class GetBalanceSheetQueryHandler : IRequestHandler<GetBalanceSheetQuery, BalanceSheetDto>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public GetBalanceSheetQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task<BalanceSheetDto> Handle(GetBalanceSheetQuery request, CancellationToken cancellationToken)
        {
            // The role check is called before any repository query is built.
            _auth.RequireRole(UserRole.Admin); // Only Owner can view the balance sheet

            // Only these three account types become sections below. Lines on any other type are
            // excluded here and counted only through the income query.
            var query = _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.Account)
                .Include(x => x.JournalEntry)
                .Where(x => x.Account.AccountType == AccountType.Asset || 
                           x.Account.AccountType == AccountType.Liability ||
                           x.Account.AccountType == AccountType.Equity);

            // A null AsOfDate means no cutoff, so every line is included. When it is set, the
            // comparison is inclusive, so entries dated exactly on AsOfDate count.
            if (request.AsOfDate.HasValue)
                query = query.Where(x => x.JournalEntry.EntryDate <= request.AsOfDate.Value);

            // Grouping by code, name and type means two accounts sharing a code but differing in
            // name produce separate rows. Gold amounts are scaled by Purity/875 when Purity is
            // positive, so 10 at purity 750 counts as 10 × 750 / 875 ≈ 8.571. A zero or negative
            // purity uses factor 1, so 10 stays 10. The sums are computed inside the query rather
            // than in memory.
            var balances = await query
                .GroupBy(x => new { x.Account.AccountCode, x.Account.AccountName, x.Account.AccountType })
                .Select(g => new
                {
                    g.Key.AccountCode,
                    g.Key.AccountName,
                    g.Key.AccountType,
                    TotalDebitIQD = g.Sum(x => x.DebitIQD),
                    TotalCreditIQD = g.Sum(x => x.CreditIQD),
                    TotalDebitUSD = g.Sum(x => x.DebitUSD),
                    TotalCreditUSD = g.Sum(x => x.CreditUSD),
                    TotalDebitEUR = g.Sum(x => x.DebitEUR),
                    TotalCreditEUR = g.Sum(x => x.CreditEUR),
                    TotalDebitGold = g.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity / 875m : 1m)),
                    TotalCreditGold = g.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity / 875m : 1m))
                })
                .ToListAsync(cancellationToken);

            var result = new BalanceSheetDto();

            foreach (var b in balances)
            {
                // Assets use debit minus credit, while liabilities and equity below use credit
                // minus debit. For example, debits of 500 and credits of 200 give an asset balance
                // of 300 but a liability balance of -300.
                if (b.AccountType == AccountType.Asset)
                    result.Assets.Add(new AccountBalanceDto
                    {
                        AccountCode = b.AccountCode,
                        AccountName = b.AccountName,
                        BalanceIQD = b.TotalDebitIQD - b.TotalCreditIQD,
                        BalanceUSD = b.TotalDebitUSD - b.TotalCreditUSD,
                        BalanceEUR = b.TotalDebitEUR - b.TotalCreditEUR,
                        BalanceGold = b.TotalDebitGold - b.TotalCreditGold
                    });
                else if (b.AccountType == AccountType.Liability)
                    result.Liabilities.Add(new AccountBalanceDto
                    {
                        AccountCode = b.AccountCode,
                        AccountName = b.AccountName,
                        BalanceIQD = b.TotalCreditIQD - b.TotalDebitIQD,
                        BalanceUSD = b.TotalCreditUSD - b.TotalDebitUSD,
                        BalanceEUR = b.TotalCreditEUR - b.TotalDebitEUR,
                        BalanceGold = b.TotalCreditGold - b.TotalDebitGold
                    });
                else if (b.AccountType == AccountType.Equity)
                    result.Equity.Add(new AccountBalanceDto
                    {
                        AccountCode = b.AccountCode,
                        AccountName = b.AccountName,
                        BalanceIQD = b.TotalCreditIQD - b.TotalDebitIQD,
                        BalanceUSD = b.TotalCreditUSD - b.TotalDebitUSD,
                        BalanceEUR = b.TotalCreditEUR - b.TotalDebitEUR,
                        BalanceGold = b.TotalCreditGold - b.TotalDebitGold
                    });
            }

            // Calculate net income for Equity section
            var incomeQuery = _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.Account)
                .Include(x => x.JournalEntry)
                .Where(x => x.Account.AccountType == AccountType.Revenue || x.Account.AccountType == AccountType.Expense);

            // This is the same inclusive cutoff as the first query, so net income covers the same
            // period as the section balances.
            if (request.AsOfDate.HasValue)
                incomeQuery = incomeQuery.Where(x => x.JournalEntry.EntryDate <= request.AsOfDate.Value);

            // Grouping only by account type yields at most two rows, one for Revenue and one for
            // Expense. Gold uses the same purity scaling as the first query.
            var incomeBalances = await incomeQuery
                .GroupBy(x => x.Account.AccountType)
                .Select(g => new
                {
                    AccountType = g.Key,
                    TotalDebitIQD = g.Sum(x => x.DebitIQD),
                    TotalCreditIQD = g.Sum(x => x.CreditIQD),
                    TotalDebitUSD = g.Sum(x => x.DebitUSD),
                    TotalCreditUSD = g.Sum(x => x.CreditUSD),
                    TotalDebitEUR = g.Sum(x => x.DebitEUR),
                    TotalCreditEUR = g.Sum(x => x.CreditEUR),
                    TotalDebitGold = g.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity / 875m : 1m)),
                    TotalCreditGold = g.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity / 875m : 1m))
                })
                .ToListAsync(cancellationToken);

            // Net income is revenue credit minus debit, less expense debit minus credit. For
            // example, revenue credits of 1000 and expense debits of 400 give 600. If a type has
            // no lines, its Sum over the empty sequence is 0, so a period with no income lines
            // yields 0 in every currency.
            var netIncomeIQD = incomeBalances.Where(x => x.AccountType == AccountType.Revenue).Sum(x => x.TotalCreditIQD - x.TotalDebitIQD) - 
                               incomeBalances.Where(x => x.AccountType == AccountType.Expense).Sum(x => x.TotalDebitIQD - x.TotalCreditIQD);
            
            var netIncomeUSD = incomeBalances.Where(x => x.AccountType == AccountType.Revenue).Sum(x => x.TotalCreditUSD - x.TotalDebitUSD) - 
                               incomeBalances.Where(x => x.AccountType == AccountType.Expense).Sum(x => x.TotalDebitUSD - x.TotalCreditUSD);

            var netIncomeEUR = incomeBalances.Where(x => x.AccountType == AccountType.Revenue).Sum(x => x.TotalCreditEUR - x.TotalDebitEUR) - 
                               incomeBalances.Where(x => x.AccountType == AccountType.Expense).Sum(x => x.TotalDebitEUR - x.TotalCreditEUR);

            var netIncomeGold = incomeBalances.Where(x => x.AccountType == AccountType.Revenue).Sum(x => x.TotalCreditGold - x.TotalDebitGold) - 
                                incomeBalances.Where(x => x.AccountType == AccountType.Expense).Sum(x => x.TotalDebitGold - x.TotalCreditGold);

            // This row is appended even when all four figures are zero. It is not built from any
            // grouped account row, so equity can also hold a real account row with the same code.
            result.Equity.Add(new AccountBalanceDto
            {
                AccountCode = "3900",
                AccountName = "الأرباح المحتجزة / صافي الدخل",
                BalanceIQD = netIncomeIQD,
                BalanceUSD = netIncomeUSD,
                BalanceEUR = netIncomeEUR,
                BalanceGold = netIncomeGold
            });

            // Section lists keep the order in which the grouped rows came back, since no sorting
            // is applied here.
            return result;
        }
    }
}
