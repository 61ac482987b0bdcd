/*
 * Excel export contract for three accounting reports: a trial balance list, an income statement
 * and a balance sheet.
 */
using System.Collections.Generic;
using ZalvoFen.Application.Features.Accounting.Queries;

namespace ZalvoFen.Wpf.Services;

public interface IExcelExportService
{
    void ExportTrialBalance(List<TrialBalanceDto> trialBalance);
    void ExportIncomeStatement(IncomeStatementDto incomeStatement);
    void ExportBalanceSheet(BalanceSheetDto balanceSheet);
}
