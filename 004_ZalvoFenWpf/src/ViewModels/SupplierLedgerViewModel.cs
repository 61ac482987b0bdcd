/*
 * Shows one supplier's ledger in a WPF view model and lets the user edit entries, export them to
 * an Excel file or print them. LoadLedgerAsync finds the accounts-payable chart account and asks
 * MediatR for its general-ledger lines filtered to this supplier, which fill Transactions.
 * ExportExcel and Print both read Transactions, share AllHeaders and ComputeTotals, and lay out
 * the same eleven columns (date, description, then debit, credit and running balance for gold, IQD
 * and USD). Editing a supplier-sourced line opens a dialog and reloads the ledger after a
 * confirmed save. The balance properties are set once from the supplier DTO, and reloading does
 * not change them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Helpers;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Wpf.ViewModels;

public partial class SupplierLedgerViewModel : ObservableObject
{
    /// <summary>
    /// Bound header text; it is set once in the constructor from a fixed prefix plus the supplier
    /// name.
    /// </summary>
    [ObservableProperty] private string _supplierNameDisplay = string.Empty;
    /// <summary>
    /// The three balances come from the SupplierDto given to the constructor; LoadLedgerAsync never
    /// refreshes them, so they can differ from the last running balance in Transactions.
    /// </summary>
    [ObservableProperty] private decimal _balanceGold;
    [ObservableProperty] private decimal _balanceIQD;
    [ObservableProperty] private decimal _balanceUSD;
    /// <summary>
    /// True while LoadLedgerAsync runs; the finally block clears it even when the load fails.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Ledger lines in query order, bound to the view; ExportExcel and Print treat the last item as
    /// holding the closing running balances.
    /// </summary>
    public ObservableCollection<GeneralLedgerLineDto> Transactions { get; } = new();

    private readonly SupplierDto _supplier;
    private readonly IMediator _mediator;
    private readonly IUnitOfWork _unitOfWork;

    public SupplierLedgerViewModel(
        SupplierDto supplier,
        IMediator mediator,
        IUnitOfWork unitOfWork)
    {
        _supplier = supplier;
        _mediator = mediator;
        _unitOfWork = unitOfWork;
        SupplierNameDisplay = "المورد: " + supplier.Name;
        BalanceGold = supplier.BalanceGold;
        BalanceIQD = supplier.BalanceIQD;
        BalanceUSD = supplier.BalanceUSD;

        // Starts the async load without awaiting it, so the constructor returns before
        // Transactions is filled.
        LoadLedgerCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadLedgerAsync()
    {
        try
        {
            IsBusy = true;

            // The ledger is keyed by the accounts-payable control account plus the supplier as the
            // entity, so the code must find that account by its code first.
            var control = await _unitOfWork.Repository<ChartOfAccount>()
                .Query()
                .FirstOrDefaultAsync(x => x.AccountCode == AccountCodes.AccountsPayable);

            // Clearing before the null check means that a missing control account leaves an empty
            // grid rather than the previous supplier's lines.
            Transactions.Clear();

            if (control == null) return;

            // GoldDisplayKarat 21 matches the karat named in the gold column headers of
            // AllHeaders.
            var data = await _mediator.Send(new GetGeneralLedgerQuery
            {
                AccountId = control.Id,
                EntityId = _supplier.Id,
                GoldDisplayKarat = 21
            });

            foreach (var item in data) Transactions.Add(item);
        }
        catch (Exception ex)
        {
            // Any failure, in the account lookup or in the query, is shown to the user as a
            // message and not thrown further, so the fire-and-forget call in the constructor
            // cannot fault silently.
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "SupplierLedger.Load"),
                "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close(Window window)
    {
        // The null check lets the command run without a window argument.
        window?.Close();
    }

    [RelayCommand]
    private async Task EditTransactionAsync(GeneralLedgerLineDto? line)
    {
        if (line == null) return;
        // Only lines flagged IsSupplierSource can be edited here; any other line gets a warning
        // and no dialog opens.
        if (!line.IsSupplierSource)
        {
            MessageBox.Show("لا يمكن تعديل فواتير المشتريات من هذه الشاشة.",
                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new Views.EditSupplierTransactionDialog(_supplier, _mediator, line);
        // The ledger reloads only when the dialog returns true; a cancelled dialog leaves
        // Transactions as it was.
        if (dlg.ShowDialog() == true)
            await LoadLedgerAsync();
    }

    #region Excel & Print

    /// <summary>
    /// Eleven headers whose order must match GetRowValues, the Excel column indexes 1 to 11 in
    /// ExportExcel and colWidths in Print; changing one means changing all four.
    /// </summary>
    private static readonly string[] AllHeaders = new[]
    {
        "التاريخ", "البيان",
        "مدين ذهب (21)", "دائن ذهب (21)", "رصيد ذهب (21)",
        "مدين دينار"   , "دائن دينار"   , "رصيد دينار"   ,
        "مدين دولار"  , "دائن دولار"  , "رصيد دولار"
    };

    /// <summary>
    /// Builds the printed text for one line, with three decimals for gold, none for IQD and two for
    /// USD, using the current culture's number format. The date has no time part here, while the
    /// Excel export includes hours and minutes.
    /// </summary>
    private static string[] GetRowValues(GeneralLedgerLineDto t) => new[]
    {
        t.EntryDate.ToString("yyyy/MM/dd"),
        t.Description ?? "",
        t.DebitGold.ToString("N3"), t.CreditGold.ToString("N3"), t.RunningBalanceGold.ToString("N3"),
        t.DebitIQD.ToString("N0"),  t.CreditIQD.ToString("N0"),  t.RunningBalanceIQD.ToString("N0"),
        t.DebitUSD.ToString("N2"),  t.CreditUSD.ToString("N2"),  t.RunningBalanceUSD.ToString("N2"),
    };

    private sealed record LedgerTotals(
        decimal DebitGold, decimal CreditGold, decimal NetGold,
        decimal DebitIQD,  decimal CreditIQD,  decimal NetIQD,
        decimal DebitUSD,  decimal CreditUSD,  decimal NetUSD);

    /// <summary>
    /// Debits and credits are summed, but each net is the last line's running balance, not debit
    /// minus credit. For example, gold running balances of 5 and then 3 give NetGold 3 whatever the
    /// sums are. An empty list yields zero for every field.
    /// </summary>
    private static LedgerTotals ComputeTotals(List<GeneralLedgerLineDto> dataList)
    {
        var last = dataList.LastOrDefault();
        return new LedgerTotals(
            dataList.Sum(x => x.DebitGold),
            dataList.Sum(x => x.CreditGold),
            last?.RunningBalanceGold ?? 0m,

            dataList.Sum(x => x.DebitIQD),
            dataList.Sum(x => x.CreditIQD),
            last?.RunningBalanceIQD ?? 0m,

            dataList.Sum(x => x.DebitUSD),
            dataList.Sum(x => x.CreditUSD),
            last?.RunningBalanceUSD ?? 0m);
    }

    [RelayCommand]
    private void ExportExcel()
    {
        try
        {
            // An empty ledger stops here before the save dialog opens, so no file is written.
            if (Transactions.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter   = "Excel Files|*.xlsx",
                Title    = "حفظ كشف الحساب",
                FileName = $"كشف_حساب_{_supplier.Name}_{DateTime.Now:yyyyMMdd}"
            };

            if (saveFileDialog.ShowDialog() != true) return;

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("الحساب");
            // Right-to-left puts column 1 (the date) on the right edge, which suits the Arabic
            // labels.
            worksheet.RightToLeft = true;

            worksheet.Cell(1, 1).Value = "المورد: " + _supplier.Name;
            worksheet.Cell(1, 1).Style.Font.Bold = true;
            worksheet.Cell(1, 1).Style.Font.FontSize = 14;

            // Row 2 stays blank, headers sit in row 3 and data starts in row 4.
            for (int i = 0; i < AllHeaders.Length; i++)
                worksheet.Cell(3, i + 1).Value = AllHeaders[i];

            var headerRow = worksheet.Range(3, 1, 3, AllHeaders.Length);
            headerRow.Style.Font.Bold = true;
            headerRow.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRow.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var dataList = Transactions.ToList();
            int row = 4;
            foreach (var t in dataList)
            {
                // Cells get raw decimals rather than the strings from GetRowValues, so Excel keeps
                // them numeric and the number formats below control how they show.
                worksheet.Cell(row, 1).Value  = t.EntryDate.ToString("yyyy/MM/dd HH:mm");
                worksheet.Cell(row, 2).Value  = t.Description;

                worksheet.Cell(row, 3).Value  = t.DebitGold;
                worksheet.Cell(row, 4).Value  = t.CreditGold;
                worksheet.Cell(row, 5).Value  = t.RunningBalanceGold;

                worksheet.Cell(row, 6).Value  = t.DebitIQD;
                worksheet.Cell(row, 7).Value  = t.CreditIQD;
                worksheet.Cell(row, 8).Value  = t.RunningBalanceIQD;

                worksheet.Cell(row, 9).Value  = t.DebitUSD;
                worksheet.Cell(row, 10).Value = t.CreditUSD;
                worksheet.Cell(row, 11).Value = t.RunningBalanceUSD;

                row++;
            }

            // row is still 4 when no data rows were written; the check keeps the ranges below from
            // running from row 4 up to row 3.
            if (row > 4)
            {
                // Column groups 3–5, 6–8 and 9–11 are gold, IQD and USD, with the same decimal
                // places as the N3, N0 and N2 formats used for printing.
                worksheet.Range(4, 3, row - 1, 5).Style.NumberFormat.Format  = "#,##0.000";
                worksheet.Range(4, 6, row - 1, 8).Style.NumberFormat.Format  = "#,##0";
                worksheet.Range(4, 9, row - 1, 11).Style.NumberFormat.Format = "#,##0.00";

                // Columns 5, 8 and 11 are the running-balance columns, highlighted in blue.
                worksheet.Range(4, 5,  row - 1, 5).Style.Font.FontColor  = XLColor.Blue;
                worksheet.Range(4, 8,  row - 1, 8).Style.Font.FontColor  = XLColor.Blue;
                worksheet.Range(4, 11, row - 1, 11).Style.Font.FontColor = XLColor.Blue;
            }

            var totals    = ComputeTotals(dataList);
            // The totals row sits directly under the last data row. With three transactions, for
            // example, data fills rows 4–6, totals go in row 7 and the summary in row 9.
            int totalRow  = row;

            worksheet.Cell(totalRow, 1).Value = "الإجمالي";

            worksheet.Cell(totalRow, 3).Value = totals.DebitGold;
            worksheet.Cell(totalRow, 4).Value = totals.CreditGold;
            worksheet.Cell(totalRow, 5).Value = totals.NetGold;

            worksheet.Cell(totalRow, 6).Value = totals.DebitIQD;
            worksheet.Cell(totalRow, 7).Value = totals.CreditIQD;
            worksheet.Cell(totalRow, 8).Value = totals.NetIQD;

            worksheet.Cell(totalRow, 9).Value  = totals.DebitUSD;
            worksheet.Cell(totalRow, 10).Value = totals.CreditUSD;
            worksheet.Cell(totalRow, 11).Value = totals.NetUSD;

            var totalsRange = worksheet.Range(totalRow, 1, totalRow, 11);
            totalsRange.Style.Font.Bold     = true;
            totalsRange.Style.Font.FontSize = 12;
            totalsRange.Style.Fill.BackgroundColor  = XLColor.DarkGoldenrod;
            totalsRange.Style.Font.FontColor        = XLColor.White;
            totalsRange.Style.Border.TopBorder      = XLBorderStyleValues.Double;
            totalsRange.Style.Border.TopBorderColor = XLColor.Black;
            totalsRange.Style.Border.BottomBorder      = XLBorderStyleValues.Double;
            totalsRange.Style.Border.BottomBorderColor = XLColor.Black;

            totalsRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // The totals row needs its own number formats because the data-range formats above
            // stop at row - 1.
            worksheet.Range(totalRow, 3, totalRow, 5).Style.NumberFormat.Format  = "#,##0.000";
            worksheet.Range(totalRow, 6, totalRow, 8).Style.NumberFormat.Format  = "#,##0";
            worksheet.Range(totalRow, 9, totalRow, 11).Style.NumberFormat.Format = "#,##0.00";

            int summaryRow = totalRow + 2;
            worksheet.Cell(summaryRow, 1).Value = "صافي الرصيد";
            worksheet.Cell(summaryRow, 1).Style.Font.Bold     = true;
            worksheet.Cell(summaryRow, 1).Style.Font.FontSize = 13;

            // Each call puts a label in the given column and its value in the next one, so the
            // summary uses columns 3/4, 6/7 and 9/10.
            WriteSummaryCell(worksheet, summaryRow, 3, "ذهب:",   totals.NetGold, "#,##0.000");
            WriteSummaryCell(worksheet, summaryRow, 6, "دينار:", totals.NetIQD,  "#,##0");
            WriteSummaryCell(worksheet, summaryRow, 9, "دولار:", totals.NetUSD,  "#,##0.00");

            // Column widths are fitted only after every row, including totals and summary, has
            // been written.
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(saveFileDialog.FileName);

            MessageBox.Show("تم تصدير الملف بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "SupplierLedger.Export"),
                "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes a label cell and a bold value cell to its left-to-right neighbour; a value of zero or
    /// more is green and a negative one is red.
    /// </summary>
    private static void WriteSummaryCell(IXLWorksheet worksheet, int row, int labelCol, string label, decimal value, string format)
    {
        worksheet.Cell(row, labelCol).Value = label;

        var valueCell = worksheet.Cell(row, labelCol + 1);
        valueCell.Value = value;
        valueCell.Style.NumberFormat.Format = format;
        valueCell.Style.Font.Bold           = true;
        valueCell.Style.Font.FontSize       = 13;
        valueCell.Style.Font.FontColor      = value >= 0 ? XLColor.DarkGreen : XLColor.Red;
    }

    [RelayCommand]
    private void Print()
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // The page is set to landscape only after the user confirms the print dialog, because the
        // ticket comes from that dialog.
        if (dialog.ShowDialog() != true) return;

        var ticket = dialog.PrintTicket;
        ticket.PageOrientation = System.Printing.PageOrientation.Landscape;
        dialog.PrintTicket = ticket;

        // With no transactions the method returns after the dialog is confirmed, so nothing prints
        // and no message appears.
        if (Transactions.Count == 0) return;

        var mainContainer = new System.Windows.Controls.StackPanel
        {
            Margin         = new Thickness(25),
            Background     = System.Windows.Media.Brushes.White,
            FlowDirection  = FlowDirection.RightToLeft
        };

        mainContainer.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text          = "كشف حساب مورد",
            FontSize      = 24,
            FontWeight    = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin        = new Thickness(0, 0, 0, 8)
        });

        mainContainer.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text   = "المورد: " + _supplier.Name,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 3)
        });

        mainContainer.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text   = "التاريخ: " + DateTime.Now.ToString("yyyy/MM/dd"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var table = new System.Windows.Controls.Grid
        {
            Background = System.Windows.Media.Brushes.White
        };

        // Eleven fixed widths, one for each entry in AllHeaders; they add up to 968 units before
        // the 25-unit margins.
        double[] colWidths = { 85, 200, 72, 72, 75, 80, 80, 85, 72, 72, 75 };
        foreach (var w in colWidths)
            table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(w) });

        var dataList = Transactions.ToList();
        // Two extra rows hold the header (row 0) and the totals (row dataList.Count + 1).
        for (int i = 0; i < dataList.Count + 2; i++)
            table.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        for (int c = 0; c < 11; c++)
        {
            AddTableCell(table, 0, c, new System.Windows.Controls.Border
            {
                BorderBrush     = System.Windows.Media.Brushes.Black,
                BorderThickness = new Thickness(0.5),
                Background      = System.Windows.Media.Brushes.LightGray,
                Padding         = new Thickness(2),
                Child           = new System.Windows.Controls.TextBlock
                {
                    Text          = AllHeaders[c],
                    FontWeight    = FontWeights.Bold,
                    FontSize      = 10,
                    TextWrapping  = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                }
            });
        }

        for (int r = 0; r < dataList.Count; r++)
        {
            var rowValues = GetRowValues(dataList[r]);
            for (int c = 0; c < 11; c++)
            {
                // Zero-based columns 4, 7 and 10 are the running balances, which print dark blue,
                // matching the blue Excel columns.
                bool isColoredCol = c == 4 || c == 7 || c == 10;
                // Data rows are offset by one because row 0 holds the header.
                AddTableCell(table, r + 1, c, new System.Windows.Controls.Border
                {
                    BorderBrush     = System.Windows.Media.Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Padding         = new Thickness(2, 1, 2, 1),
                    Child           = new System.Windows.Controls.TextBlock
                    {
                        Text          = rowValues[c],
                        FontSize      = 9,
                        TextWrapping  = TextWrapping.Wrap,
                        TextAlignment = c == 1 ? TextAlignment.Right : TextAlignment.Center,
                        Foreground    = isColoredCol ? System.Windows.Media.Brushes.DarkBlue : System.Windows.Media.Brushes.Black
                    }
                });
            }
        }

        var totals    = ComputeTotals(dataList);
        // The first cell stays empty and the totals label goes in the description column, so the
        // text lines up with the data above.
        var totalVals = new[]
        {
            "",
            "الإجمالي",
            totals.DebitGold.ToString("N3"), totals.CreditGold.ToString("N3"), totals.NetGold.ToString("N3"),
            totals.DebitIQD.ToString("N0"),  totals.CreditIQD.ToString("N0"),  totals.NetIQD.ToString("N0"),
            totals.DebitUSD.ToString("N2"),  totals.CreditUSD.ToString("N2"),  totals.NetUSD.ToString("N2"),
        };

        // One brush serves as both the totals-row background and the summary title colour.
        var gold = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 134, 11));
        for (int c = 0; c < 11; c++)
        {
            AddTableCell(table, dataList.Count + 1, c, new System.Windows.Controls.Border
            {
                BorderBrush     = System.Windows.Media.Brushes.Black,
                BorderThickness = new Thickness(0.5, 2, 0.5, 2),
                Background      = gold,
                Padding         = new Thickness(2, 3, 2, 3),
                Child           = new System.Windows.Controls.TextBlock
                {
                    Text          = totalVals[c],
                    FontSize      = 10.5,
                    FontWeight    = FontWeights.Bold,
                    Foreground    = System.Windows.Media.Brushes.White,
                    TextWrapping  = TextWrapping.Wrap,
                    TextAlignment = c == 1 ? TextAlignment.Right : TextAlignment.Center
                }
            });
        }

        mainContainer.Children.Add(table);

        // The first Auto column stays empty, which pushes the three net balances into equal star
        // columns; the title in row 0 spans all four columns.
        var summaryGrid = new System.Windows.Controls.Grid();
        summaryGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++)
            summaryGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        summaryGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var titleLabel = new System.Windows.Controls.TextBlock
        {
            Text       = "صافي الأرصدة",
            FontSize   = 14,
            FontWeight = FontWeights.Bold,
            Foreground = gold,
            Margin     = new Thickness(0, 0, 0, 4)
        };
        System.Windows.Controls.Grid.SetRow(titleLabel, 0);
        System.Windows.Controls.Grid.SetColumnSpan(titleLabel, 4);
        summaryGrid.Children.Add(titleLabel);

        AddSummaryCell(summaryGrid, 1, 1, "ذهب: "   + totals.NetGold.ToString("N3"), totals.NetGold);
        AddSummaryCell(summaryGrid, 1, 2, "دينار: " + totals.NetIQD.ToString("N0"),  totals.NetIQD);
        AddSummaryCell(summaryGrid, 1, 3, "دولار: " + totals.NetUSD.ToString("N2"),  totals.NetUSD);

        mainContainer.Children.Add(new System.Windows.Controls.Border
        {
            BorderBrush     = System.Windows.Media.Brushes.DarkGoldenrod,
            BorderThickness = new Thickness(1.5),
            CornerRadius    = new CornerRadius(4),
            Margin          = new Thickness(0, 12, 0, 0),
            Padding         = new Thickness(10, 6, 10, 6),
            Background      = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 249, 239)),
            Child           = summaryGrid
        });

        // The panel is not hosted in a window, so WPF runs no layout on it; the code measures and
        // arranges it by hand before PrintVisual. The first measure has no limits and gives the
        // panel's natural width.
        mainContainer.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Min with 1.0 means the content only shrinks and never grows. For example, a natural
        // width of 1018 on a 1000-wide printable area gives a scale of about 0.982.
        double scale = Math.Min(1.0, dialog.PrintableAreaWidth / mainContainer.DesiredSize.Width);
        mainContainer.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        // The second measure takes the printable width divided by the scale, under the scale
        // transform now set.
        mainContainer.Measure(new System.Windows.Size(dialog.PrintableAreaWidth / scale, double.PositiveInfinity));
        mainContainer.Arrange(new Rect(new System.Windows.Point(0, 0), mainContainer.DesiredSize));

        dialog.PrintVisual(mainContainer, "طباعة كشف حساب " + _supplier.Name);
    }

    /// <summary>
    /// Sets the Grid row and column attached properties before adding the element; any Grid can be
    /// passed, and AddSummaryCell reuses this for the summary grid.
    /// </summary>
    private static void AddTableCell(System.Windows.Controls.Grid table, int row, int col, UIElement element)
    {
        System.Windows.Controls.Grid.SetRow(element, row);
        System.Windows.Controls.Grid.SetColumn(element, col);
        table.Children.Add(element);
    }

    /// <summary>
    /// Shows a net balance in green when it is zero or more and in red when it is negative, the
    /// same rule WriteSummaryCell uses in Excel.
    /// </summary>
    private static void AddSummaryCell(System.Windows.Controls.Grid grid, int row, int col, string text, decimal value)
    {
        AddTableCell(grid, row, col, new System.Windows.Controls.TextBlock
        {
            Text          = text,
            FontSize      = 13,
            FontWeight    = FontWeights.Bold,
            Foreground    = value >= 0 ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.Red,
            TextAlignment = TextAlignment.Center,
            Margin        = new Thickness(5, 0, 5, 0)
        });
    }

    #endregion
}
