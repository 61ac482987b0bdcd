/*
 * Defines a MediatR request for an income statement over an optional date range, and the result it
 * returns: revenue and expense account balances in four currencies, with totals and net income
 * derived from those lists.
 */
using MediatR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoFen.Application.Features.Accounting.Queries
{
    public class GetIncomeStatementQuery : IRequest<IncomeStatementDto>
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }

    public class IncomeStatementDto
    {
        public List<AccountBalanceDto> Revenues { get; set; } = new();
        public List<AccountBalanceDto> Expenses { get; set; } = new();

        /// <summary>
        /// Totals are recomputed on every read, so later edits to the lists show up; empty lists
        /// give 0.
        /// </summary>
        public decimal TotalRevenueIQD => Revenues.Sum(x => x.BalanceIQD);
        public decimal TotalExpenseIQD => Expenses.Sum(x => x.BalanceIQD);
        /// <summary>
        /// Net income is revenue minus expense in the same currency, e.g. 1500 revenue and 400
        /// expense give 1100.
        /// </summary>
        public decimal NetIncomeIQD => TotalRevenueIQD - TotalExpenseIQD;

        public decimal TotalRevenueUSD => Revenues.Sum(x => x.BalanceUSD);
        public decimal TotalExpenseUSD => Expenses.Sum(x => x.BalanceUSD);
        public decimal NetIncomeUSD => TotalRevenueUSD - TotalExpenseUSD;

        public decimal TotalRevenueEUR => Revenues.Sum(x => x.BalanceEUR);
        public decimal TotalExpenseEUR => Expenses.Sum(x => x.BalanceEUR);
        public decimal NetIncomeEUR => TotalRevenueEUR - TotalExpenseEUR;

        public decimal TotalRevenueGold => Revenues.Sum(x => x.BalanceGold);
        public decimal TotalExpenseGold => Expenses.Sum(x => x.BalanceGold);
        public decimal NetIncomeGold => TotalRevenueGold - TotalExpenseGold;
    }

    /// <summary>
    /// Each currency's balance stays separate; no total converts between currencies.
    /// </summary>
    public class AccountBalanceDto
    {
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal BalanceIQD { get; set; }
        public decimal BalanceUSD { get; set; }
        public decimal BalanceEUR { get; set; }
        public decimal BalanceGold { get; set; }
    }
}
