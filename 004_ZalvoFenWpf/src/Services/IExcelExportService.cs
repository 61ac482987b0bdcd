/*
 * Exports trial balance rows, an income statement or a balance sheet, each from its query DTO.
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
