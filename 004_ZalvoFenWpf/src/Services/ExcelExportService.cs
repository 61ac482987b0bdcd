/*
 * Builds .xlsx reports from accounting query results. Each public export passes a sheet-filling
 * callback to Export, which asks for a path, runs the callback on a new workbook, saves it and
 * reports success or the error in a message box. The trial balance is one fourteen-column table
 * with a bold totals row. The income statement and balance sheet stack titled sections through
 * WriteSection, and each section returns the next free row so the following one starts after a
 * blank row. WriteSection, WriteTotalRow and WriteAmounts share one layout: code, name, then
 * dinar, dollar, euro and gold in columns 3 to 6.
 */
using System.Windows;
using ClosedXML.Excel;
using ZalvoFen.Application.Features.Accounting.Queries;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Writes the financial reports to an .xlsx workbook (right-to-left sheet, one column per currency
/// and gold) at the place the user picks in a save dialog. Cancelling the dialog writes nothing;
/// a write error is shown to the user.
/// </summary>
public class ExcelExportService : IExcelExportService
{
    /// <summary>
    /// Headers for the WriteSection blocks; the array length also sets how wide WriteTotalRow bolds
    /// a total row.
    /// </summary>
    private static readonly string[] BalanceHeaders = { "الرمز", "الحساب", "دينار", "دولار", "يورو", "ذهب (غ)" };

    public void ExportTrialBalance(List<TrialBalanceDto> trialBalance)
    {
        Export("ميزان_المراجعة", workbook =>
        {
            var sheet = workbook.Worksheets.Add("ميزان المراجعة");
            sheet.RightToLeft = true;
            // The array length (14) fixes both the styled header range and the width of the bold
            // totals row.
            string[] headers = { "الرمز", "الحساب", "مدين د.ع", "دائن د.ع", "رصيد د.ع", "مدين $", "دائن $", "رصيد $",
                "مدين €", "دائن €", "رصيد €", "مدين ذهب", "دائن ذهب", "رصيد ذهب" };
            WriteHeader(sheet, 1, headers);

            // Row 1 holds the header, so data starts at row 2, and after the loop row points at
            // the first empty row, which becomes the totals row. With three accounts, data fills
            // rows 2 to 4 and the totals go to row 5; with none, the totals land on row 2 as
            // zeros.
            var row = 2;
            foreach (var t in trialBalance)
            {
                sheet.Cell(row, 1).Value = t.AccountCode;
                sheet.Cell(row, 2).Value = t.AccountName;
                sheet.Cell(row, 3).Value = t.TotalDebitIQD;
                sheet.Cell(row, 4).Value = t.TotalCreditIQD;
                sheet.Cell(row, 5).Value = t.BalanceIQD;
                sheet.Cell(row, 6).Value = t.TotalDebitUSD;
                sheet.Cell(row, 7).Value = t.TotalCreditUSD;
                sheet.Cell(row, 8).Value = t.BalanceUSD;
                sheet.Cell(row, 9).Value = t.TotalDebitEUR;
                sheet.Cell(row, 10).Value = t.TotalCreditEUR;
                sheet.Cell(row, 11).Value = t.BalanceEUR;
                sheet.Cell(row, 12).Value = t.TotalDebitGold;
                sheet.Cell(row, 13).Value = t.TotalCreditGold;
                sheet.Cell(row, 14).Value = t.BalanceGold;
                row++;
            }

            sheet.Cell(row, 2).Value = "الإجمالي";
            // Each total is the plain sum of its column over the listed accounts, balances
            // included.
            sheet.Cell(row, 3).Value = trialBalance.Sum(t => t.TotalDebitIQD);
            sheet.Cell(row, 4).Value = trialBalance.Sum(t => t.TotalCreditIQD);
            sheet.Cell(row, 5).Value = trialBalance.Sum(t => t.BalanceIQD);
            sheet.Cell(row, 6).Value = trialBalance.Sum(t => t.TotalDebitUSD);
            sheet.Cell(row, 7).Value = trialBalance.Sum(t => t.TotalCreditUSD);
            sheet.Cell(row, 8).Value = trialBalance.Sum(t => t.BalanceUSD);
            sheet.Cell(row, 9).Value = trialBalance.Sum(t => t.TotalDebitEUR);
            sheet.Cell(row, 10).Value = trialBalance.Sum(t => t.TotalCreditEUR);
            sheet.Cell(row, 11).Value = trialBalance.Sum(t => t.BalanceEUR);
            sheet.Cell(row, 12).Value = trialBalance.Sum(t => t.TotalDebitGold);
            sheet.Cell(row, 13).Value = trialBalance.Sum(t => t.TotalCreditGold);
            sheet.Cell(row, 14).Value = trialBalance.Sum(t => t.BalanceGold);
            sheet.Range(row, 1, row, headers.Length).Style.Font.Bold = true;

            // The formats cover data and totals together: dinar columns 3–5 with no decimals,
            // dollar and euro columns 6–11 with two, and gold columns 12–14 with three.
            sheet.Range(2, 3, row, 5).Style.NumberFormat.Format = "#,##0";
            sheet.Range(2, 6, row, 11).Style.NumberFormat.Format = "#,##0.00";
            sheet.Range(2, 12, row, 14).Style.NumberFormat.Format = "#,##0.000";
            // Widths are fitted last, after every cell is written, so they cover the totals row
            // too.
            sheet.Columns().AdjustToContents();
        });
    }

    public void ExportIncomeStatement(IncomeStatementDto incomeStatement)
    {
        Export("قائمة_الدخل", workbook =>
        {
            var sheet = workbook.Worksheets.Add("قائمة الدخل");
            sheet.RightToLeft = true;
            // Sections stack. With two revenue accounts, the title is row 1, the header row 2, the
            // accounts rows 3–4 and the total row 5. The call returns 6, so expenses start at row
            // 7 after one blank row.
            var row = WriteSection(sheet, 1, "الإيرادات", incomeStatement.Revenues, "إجمالي الإيرادات",
                incomeStatement.TotalRevenueIQD, incomeStatement.TotalRevenueUSD, incomeStatement.TotalRevenueEUR, incomeStatement.TotalRevenueGold);
            row = WriteSection(sheet, row + 1, "المصروفات", incomeStatement.Expenses, "إجمالي المصروفات",
                incomeStatement.TotalExpenseIQD, incomeStatement.TotalExpenseUSD, incomeStatement.TotalExpenseEUR, incomeStatement.TotalExpenseGold);
            // Net income has no title or header; it sits one blank row below the expense total, in
            // the same columns.
            WriteTotalRow(sheet, row + 1, "صافي الدخل",
                incomeStatement.NetIncomeIQD, incomeStatement.NetIncomeUSD, incomeStatement.NetIncomeEUR, incomeStatement.NetIncomeGold);
            sheet.Columns().AdjustToContents();
        });
    }

    public void ExportBalanceSheet(BalanceSheetDto balanceSheet)
    {
        Export("الميزانية_العمومية", workbook =>
        {
            var sheet = workbook.Worksheets.Add("الميزانية العمومية");
            sheet.RightToLeft = true;
            var row = WriteSection(sheet, 1, "الأصول", balanceSheet.Assets, "إجمالي الأصول",
                balanceSheet.TotalAssetsIQD, balanceSheet.TotalAssetsUSD, balanceSheet.TotalAssetsEUR, balanceSheet.TotalAssetsGold);
            row = WriteSection(sheet, row + 1, "الالتزامات", balanceSheet.Liabilities, "إجمالي الالتزامات",
                balanceSheet.TotalLiabilitiesIQD, balanceSheet.TotalLiabilitiesUSD, balanceSheet.TotalLiabilitiesEUR, balanceSheet.TotalLiabilitiesGold);
            // The returned row is not kept because nothing follows the equity section.
            WriteSection(sheet, row + 1, "حقوق الملكية", balanceSheet.Equity, "إجمالي حقوق الملكية",
                balanceSheet.TotalEquityIQD, balanceSheet.TotalEquityUSD, balanceSheet.TotalEquityEUR, balanceSheet.TotalEquityGold);
            sheet.Columns().AdjustToContents();
        });
    }

    /// <summary>
    /// Asks where to save, builds the workbook and saves it; an existing file at the chosen path
    /// is replaced.
    /// </summary>
    private static void Export(string fileName, Action<XLWorkbook> fill)
    {
        // The suggested name is the report name plus today's date as yyyyMMdd; DefaultExt supplies
        // .xlsx when the user types no extension.
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{fileName}_{DateTime.Now:yyyyMMdd}",
            DefaultExt = ".xlsx",
            Filter = "Excel Files (.xlsx)|*.xlsx"
        };

        // ShowDialog returns bool?; both false and null end the export here, before any workbook
        // is built.
        if (saveFileDialog.ShowDialog() != true) return;

        try
        {
            // The workbook is disposed when the try block ends, whether the save succeeds or fill
            // or SaveAs throws.
            using var workbook = new XLWorkbook();
            fill(workbook);
            workbook.SaveAs(saveFileDialog.FileName);
            MessageBox.Show("تم التصدير بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from building or saving becomes a user message tagged with an export
            // context, so it does not propagate to the caller.
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "ExcelExport"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A titled block: the title row, the column headers, one row per account and its total row.
    /// Returns the row after the total.
    /// </summary>
    private static int WriteSection(IXLWorksheet sheet, int row, string title, List<AccountBalanceDto> accounts,
        string totalLabel, decimal totalIQD, decimal totalUSD, decimal totalEUR, decimal totalGold)
    {
        // Layout: the title at row, the headers at row + 1, the accounts from row + 2, then the
        // total row. With an empty account list, the total sits directly under the header.
        sheet.Cell(row, 1).Value = title;
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 13;
        WriteHeader(sheet, row + 1, BalanceHeaders);

        row += 2;
        foreach (var a in accounts)
        {
            sheet.Cell(row, 1).Value = a.AccountCode;
            sheet.Cell(row, 2).Value = a.AccountName;
            // Only the balances are written per account; the section totals come from the DTO and
            // are not summed here.
            WriteAmounts(sheet, row, a.BalanceIQD, a.BalanceUSD, a.BalanceEUR, a.BalanceGold);
            row++;
        }

        WriteTotalRow(sheet, row, totalLabel, totalIQD, totalUSD, totalEUR, totalGold);
        // Returns the first free row after the total; callers add one more row for spacing.
        return row + 1;
    }

    private static void WriteTotalRow(IXLWorksheet sheet, int row, string label, decimal iqd, decimal usd, decimal eur, decimal gold)
    {
        // The label goes in the name column and column 1 stays empty, but the bold range spans all
        // six columns from column 1.
        sheet.Cell(row, 2).Value = label;
        WriteAmounts(sheet, row, iqd, usd, eur, gold);
        sheet.Range(row, 1, row, BalanceHeaders.Length).Style.Font.Bold = true;
    }

    /// <summary>
    /// Formats are set per cell because sections start at varying rows, using the same precision as
    /// the trial balance: whole dinars, two decimals for dollar and euro, three for gold.
    /// </summary>
    private static void WriteAmounts(IXLWorksheet sheet, int row, decimal iqd, decimal usd, decimal eur, decimal gold)
    {
        sheet.Cell(row, 3).Value = iqd;
        sheet.Cell(row, 3).Style.NumberFormat.Format = "#,##0";
        sheet.Cell(row, 4).Value = usd;
        sheet.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00";
        sheet.Cell(row, 5).Value = eur;
        sheet.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
        sheet.Cell(row, 6).Value = gold;
        sheet.Cell(row, 6).Style.NumberFormat.Format = "#,##0.000";
    }

    private static void WriteHeader(IXLWorksheet sheet, int row, string[] headers)
    {
        // Headers fill columns from 1 onward, so the styled range is exactly as wide as the array.
        for (var i = 0; i < headers.Length; i++)
            sheet.Cell(row, i + 1).Value = headers[i];

        var header = sheet.Range(row, 1, row, headers.Length);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.LightGray;
        header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }
}
