// PENDING (issue 10): placeholder until the real implementation lands.
using ZalvoFen.Application.Features.Accounting.Queries;

namespace ZalvoFen.Wpf.Services;

public class ExcelExportService : IExcelExportService
{
    public void ExportTrialBalance(List<TrialBalanceDto> trialBalance) => throw new NotImplementedException("issue 10");
    public void ExportIncomeStatement(IncomeStatementDto incomeStatement) => throw new NotImplementedException("issue 10");
    public void ExportBalanceSheet(BalanceSheetDto balanceSheet) => throw new NotImplementedException("issue 10");
}
