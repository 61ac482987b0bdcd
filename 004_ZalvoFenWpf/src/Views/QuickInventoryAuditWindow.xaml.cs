/*
 * Builds a per-item-type stock audit from the gold items passed in, then shows it in a grid,
 * prints it, or exports it to Excel. ApplyFilterAndCalculate runs in the constructor and again
 * whenever the search text or a filter changes. It filters by location and karat, groups by
 * normalized item type, applies the search to the group names, and then sorts the groups. It
 * stores the resulting rows and totals in fields. The print and export handlers only read those
 * fields, so both always reflect the last recalculation and never filter the items themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Views;

public partial class QuickInventoryAuditWindow : Window
{
    /// <summary>
    /// Running totals for the rows currently shown, set in ApplyFilterAndCalculate after the search
    /// filter runs; print and export reuse them instead of summing again.
    /// </summary>
    private int _cachedTotalPieces;
    private decimal _cachedTotalNet;
    private decimal _cachedTotalGross;
    /// <summary>
    /// The window's own copy of the constructor's items; a null argument leaves it empty, so every
    /// view then shows zero rows.
    /// </summary>
    private readonly List<GoldItem> _allItems = new();
    /// <summary>
    /// Replaced by a new sorted list on each recalculation; it is what the grid, printout and Excel
    /// export all display.
    /// </summary>
    private List<ItemTypeAuditRow> _currentRows = new();

    public QuickInventoryAuditWindow(IEnumerable<GoldItem> items)
    {
        InitializeComponent();
        // Uses a 12-hour clock with an AM/PM designator, the same format as the printed header and
        // the Excel subtitle.
        DateText.Text = DateTime.Now.ToString("yyyy/MM/dd - hh:mm tt");

        if (items != null)
        {
            _allItems.AddRange(items);
        }

        // Runs once here so that the grid and the cached totals are filled before any button can
        // read them.
        ApplyFilterAndCalculate();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilterAndCalculate();
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still setting initial selections;
        // the IsLoaded check defers those early calls to the explicit call in the constructor.
        if (IsLoaded) ApplyFilterAndCalculate();
    }

    private void ApplyFilterAndCalculate()
    {
        if (_allItems == null) return;

        // 1. Filter by Location
        IEnumerable<GoldItem> filtered = _allItems;
        // The null-conditional with a 0 fallback means a missing combo box is treated like the
        // first option.
        var locationIndex = LocationFilterComboBox?.SelectedIndex ?? 0;
        switch (locationIndex)
        {
            case 0: // المخزون المتاح (في المحل + في الطريق)
                // Keeps only items whose LocationStatus is InVault or InShowroom.
                filtered = filtered.Where(x => x.LocationStatus is ZalvoFen.Domain.Enums.LocationStatus.InVault or ZalvoFen.Domain.Enums.LocationStatus.InShowroom);
                break;
            case 1: // داخل المحل فقط
                filtered = filtered.Where(x => x.LocationStatus is ZalvoFen.Domain.Enums.LocationStatus.InVault or ZalvoFen.Domain.Enums.LocationStatus.InShowroom);
                break;
            case 2: // في الطريق فقط
                filtered = filtered.Where(x => false); // no location status means in transit, so no item is
                break;
            case 3: // الكل
            // Index 3 and any unexpected index apply no location filter.
            default:
                break;
        }

        // 2. Filter by Karat
        if (KaratFilterComboBox?.SelectedItem is ComboBoxItem selKarat && selKarat.Tag != null)
        {
            var karatStr = selKarat.Tag.ToString();
            // A tag that does not parse as an integer applies no karat filter, so all karats stay
            // in.
            if (int.TryParse(karatStr, out int selectedKarat))
            {
                filtered = filtered.Where(x => x.Karat == selectedKarat);
            }
        }

        // 3. Read Search Text
        string search = SearchBox?.Text?.Trim() ?? string.Empty;

        // 4. Group by ItemType
        var grouped = filtered
            .GroupBy(x =>
            {
                // Grouping uses the view model's static CleanAndTranslateItemType, so spelling
                // variants that it maps to the same name fall into one row.
                string normalized = ZalvoFen.Wpf.ViewModels.InventoryCommandCenterViewModel.CleanAndTranslateItemType(x.ItemType);
                // Items whose normalized type is empty or whitespace all go into one fixed
                // catch-all group instead of a blank key.
                return string.IsNullOrWhiteSpace(normalized) ? "أخرى / غير مصنف" : normalized;
            })
            .Select(g => new ItemTypeAuditRow
            {
                ItemType = g.Key,
                PieceCount = g.Sum(x => x.PieceCount <= 0 ? 1 : x.PieceCount),
                NetWeight = g.Sum(x => x.NetWeight),
                GrossWeight = g.Sum(x => x.GrossWeight),
                StoneWeight = g.Sum(x => Math.Max(0m, x.GrossWeight - x.NetWeight))
            })
            .ToList();

        // Apply search filter to grouped items
        if (!string.IsNullOrEmpty(search))
        {
            // The search matches the grouped type names, not raw item fields, and ignores case.
            // Because it runs before the totals, a search also narrows the totals and percentages.
            grouped = grouped.Where(x => x.ItemType.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // 5. Calculate cached totals
        _cachedTotalPieces = grouped.Sum(x => x.PieceCount);
        // The pieces value is the sum of each group's PieceCount, where an item with a PieceCount
        // of zero or less counts as one piece; for example, items with 0 and 3 pieces give 4.
        _cachedTotalNet = grouped.Sum(x => x.NetWeight);
        _cachedTotalGross = grouped.Sum(x => x.GrossWeight);

        // 6. Final Sort and Assign Sequence
        var sorted = grouped
            .OrderByDescending(x => x.NetWeight)
            .ThenByDescending(x => x.PieceCount)
            .ToList();

        int seq = 1;
        foreach (var row in sorted)
        {
            // Sequence numbers start at 1 and follow the sort order: heaviest net weight first,
            // with higher piece count breaking ties.
            row.Sequence = seq++;
            // Each row's share of the filtered net total; for example, 50 g out of 200 g gives
            // 25.0. A zero total gives 0 for every row, which avoids dividing by zero.
            row.WeightPercentage = _cachedTotalNet > 0 ? (double)(row.NetWeight / _cachedTotalNet * 100m) : 0;
        }

        _currentRows = sorted;

        // A new list is assigned each time, so the grid rebinds fully instead of needing change
        // notification.
        AuditGrid.ItemsSource = _currentRows;

        // Update UI Text
        TotalPiecesText.Text = _cachedTotalPieces.ToString("N0");
        TotalNetWeightText.Text = _cachedTotalNet.ToString("N3");
        TotalGrossWeightText.Text = _cachedTotalGross.ToString("N3");
        // The group count after the search filter, which is the same count as the sorted rows.
        TotalTypesCountText.Text = grouped.Count.ToString("N0");
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // An empty result blocks printing with an information box, so no blank page is sent to the
        // printer.
        if (_currentRows == null || _currentRows.Count == 0)
        {
            MessageBox.Show("لا توجد بيانات للطباعة في الجرد الحالي.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() == true)
        {
            // The A4 request is best effort: if setting the page size throws, printing continues
            // with the ticket the dialog already has.
            try
            {
                // Set A4 Portrait
                printDialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
            }
            catch { }

            double printableWidth = printDialog.PrintableAreaWidth > 0 ? printDialog.PrintableAreaWidth : 794; // 794 is A4 width in device-independent units
            // 1123 is the A4 height at 96 device-independent units per inch, paired with the 794
            // width fallback.
            double printableHeight = printDialog.PrintableAreaHeight > 0 ? printDialog.PrintableAreaHeight : 1123;

            // CreatePrintVisual reads the cached totals and _currentRows, so it must run after
            // ApplyFilterAndCalculate has filled them.
            var report = CreatePrintVisual(printableWidth);
            
            // Wrap in a Border to measure and arrange it
            var wrapper = new Border
            {
                Width = printableWidth,
                Background = Brushes.White,
                Padding = new Thickness(25)
            };
            wrapper.Child = report;

            // Measuring with infinite height lets the report grow to its full natural height,
            // which becomes the total height that is cut into pages below.
            wrapper.Measure(new Size(printableWidth, double.PositiveInfinity));
            // Arrange gives the wrapper a real size so the VisualBrush below has a laid-out visual
            // to paint; without it the slices would render empty.
            wrapper.Arrange(new Rect(new Size(printableWidth, wrapper.DesiredSize.Height)));
            wrapper.UpdateLayout();

            // The laid-out visual is cut into page-high slices, one fixed page each.
            double totalHeight = wrapper.DesiredSize.Height;
            var document = new System.Windows.Documents.FixedDocument();
            document.DocumentPaginator.PageSize = new Size(printableWidth, printableHeight);
            // Each pass moves down one printable height. For example, a 2500-unit report on
            // 1123-unit pages gives offsets 0, 1123 and 2246, with slices of 1123, 1123 and 254,
            // so three pages.
            for (double offset = 0; offset < totalHeight; offset += printableHeight)
            {
                double sliceHeight = Math.Min(printableHeight, totalHeight - offset);
                // Every page holds a rectangle painted with a window onto the same wrapper. The
                // absolute Viewbox at the current offset, with no stretch and top-left alignment,
                // shows only that band at 1:1 scale.
                var slice = new System.Windows.Shapes.Rectangle
                {
                    Width = printableWidth,
                    Height = sliceHeight,
                    Fill = new VisualBrush(wrapper)
                    {
                        Viewbox = new Rect(0, offset, printableWidth, sliceHeight),
                        ViewboxUnits = BrushMappingMode.Absolute,
                        Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top
                    }
                };
                var page = new System.Windows.Documents.FixedPage { Width = printableWidth, Height = printableHeight };
                page.Children.Add(slice);
                document.Pages.Add(new System.Windows.Documents.PageContent { Child = page });
            }
            // The job name uses a 24-hour timestamp, unlike the 12-hour time shown inside the
            // report.
            printDialog.PrintDocument(document.DocumentPaginator, $"QuickInventoryAudit_{DateTime.Now:yyyyMMdd_HHmm}");
        }
    }

    private FrameworkElement CreatePrintVisual(double printableWidth)
    {
        // Right-to-left flow mirrors the whole printed layout, so the first grid column and the
        // docked header sit on the right.
        var container = new StackPanel
        {
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
            Background = Brushes.White
        };

        // 1. Header
        var headerBorder = new Border
        {
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#D97706"),
            BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 0, 10),
            Margin = new Thickness(0, 0, 0, 15)
        };

        var headerDock = new DockPanel();
        var headerInfo = new StackPanel();
        DockPanel.SetDock(headerInfo, Dock.Right);

        headerInfo.Children.Add(new TextBlock
        {
            Text = "تقرير جرد المخزون حسب الأنواع والأصناف",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)new BrushConverter().ConvertFrom("#92400E")
        });

        // The scope label is the selected location option's display text, with a fixed fallback
        // when there is no selection.
        string locText = (LocationFilterComboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "المخزون المتاح";
        headerInfo.Children.Add(new TextBlock
        {
            Text = $"نطاق الجرد: {locText} | تاريخ التقرير: {DateTime.Now:yyyy/MM/dd - hh:mm tt}",
            FontSize = 11,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 3, 0, 0)
        });

        headerDock.Children.Add(headerInfo);
        headerBorder.Child = headerDock;
        container.Children.Add(headerBorder);

        // 2. KPI Cards (Summary row)
        var kpiPanel = new Border
        {
            Background = (Brush)new BrushConverter().ConvertFrom("#FEF3C7"),
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#FDE68A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 15)
        };

        var kpiGrid = new Grid();
        // Four equal star columns, one for each KPI card added below.
        for (int i = 0; i < 4; i++)
        {
            kpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        AddKpiItem(kpiGrid, 0, "إجمالي عدد القطع", $"{_cachedTotalPieces:N0} قطعة");
        AddKpiItem(kpiGrid, 1, "إجمالي الوزن الصافي", $"{_cachedTotalNet:N3} غ");
        AddKpiItem(kpiGrid, 2, "إجمالي الوزن القائم", $"{_cachedTotalGross:N3} غ");
        // The type count comes from the row list rather than a cached field; it is the same value
        // shown in TotalTypesCountText.
        AddKpiItem(kpiGrid, 3, "عدد الأنواع", $"{_currentRows.Count:N0} صنف");

        kpiPanel.Child = kpiGrid;
        container.Children.Add(kpiPanel);

        // 3. Table Grid (Grouped Rows + Totals Row)
        var tableBorder = new Border
        {
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#D1D5DB"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };

        var tableGrid = new Grid();
        // Column Widths
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) }); // ت
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); // نوع القطعة
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) }); // عدد القطع
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) }); // الوزن الصافي
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) }); // الوزن القائم
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) }); // وزن الأحجار
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // النسبة

        int rowIdx = 0;

        // Table Headers
        tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Header cells pass isHighlight as true, but AddTableCell checks isHeader first, so they
        // get the header background instead.
        AddTableCell(tableGrid, 0, rowIdx, "ت", true, true, false, false, TextAlignment.Center);
        AddTableCell(tableGrid, 1, rowIdx, "نوع القطعة", true, true, false, false, TextAlignment.Right);
        AddTableCell(tableGrid, 2, rowIdx, "عدد القطع", true, true, false, false, TextAlignment.Center);
        AddTableCell(tableGrid, 3, rowIdx, "الوزن الصافي (غ)", true, true, false, false, TextAlignment.Right);
        AddTableCell(tableGrid, 4, rowIdx, "الوزن القائم (غ)", true, true, false, false, TextAlignment.Right);
        AddTableCell(tableGrid, 5, rowIdx, "وزن الأحجار (غ)", true, true, false, false, TextAlignment.Right);
        AddTableCell(tableGrid, 6, rowIdx, "النسبة %", true, true, false, false, TextAlignment.Center);
        rowIdx++;

        // Main Rows
        foreach (var row in _currentRows)
        {
            tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The header takes grid row 0 and data starts at row 1, so even indices shade the
            // second, fourth and following data rows.
            bool highlight = (rowIdx % 2 == 0);
            
            AddTableCell(tableGrid, 0, rowIdx, row.Sequence.ToString(), highlight, false, false, false, TextAlignment.Center);
            // Only the type-name column is bolded in data rows, through the isBold flag.
            AddTableCell(tableGrid, 1, rowIdx, row.ItemType, highlight, false, false, true, TextAlignment.Right);
            AddTableCell(tableGrid, 2, rowIdx, row.PieceCount.ToString("N0"), highlight, false, false, false, TextAlignment.Center);
            AddTableCell(tableGrid, 3, rowIdx, row.NetWeight.ToString("N3"), highlight, false, false, false, TextAlignment.Right);
            AddTableCell(tableGrid, 4, rowIdx, row.GrossWeight.ToString("N3"), highlight, false, false, false, TextAlignment.Right);
            AddTableCell(tableGrid, 5, rowIdx, row.StoneWeight.ToString("N3"), highlight, false, false, false, TextAlignment.Right);
            AddTableCell(tableGrid, 6, rowIdx, $"{row.WeightPercentage:F1}%", highlight, false, false, false, TextAlignment.Center);
            
            rowIdx++;
        }

        // Totals Row
        tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The totals row sets isTotals, which overrides the highlight flag and switches to the
        // amber background, border and text color.
        AddTableCell(tableGrid, 0, rowIdx, "المجموع", true, false, true, false, TextAlignment.Center);
        AddTableCell(tableGrid, 1, rowIdx, $"إجمالي ({_currentRows.Count} نوع)", true, false, true, true, TextAlignment.Right);
        AddTableCell(tableGrid, 2, rowIdx, _cachedTotalPieces.ToString("N0"), true, false, true, true, TextAlignment.Center);
        AddTableCell(tableGrid, 3, rowIdx, _cachedTotalNet.ToString("N3"), true, false, true, true, TextAlignment.Right);
        AddTableCell(tableGrid, 4, rowIdx, _cachedTotalGross.ToString("N3"), true, false, true, true, TextAlignment.Right);
        // The stone column total is the gross total minus the net total, taken from the cached
        // fields.
        AddTableCell(tableGrid, 5, rowIdx, (_cachedTotalGross - _cachedTotalNet).ToString("N3"), true, false, true, false, TextAlignment.Right);
        AddTableCell(tableGrid, 6, rowIdx, "100%", true, false, true, false, TextAlignment.Center);

        tableBorder.Child = tableGrid;
        container.Children.Add(tableBorder);

        // 4. Footer
        var footer = new TextBlock
        {
            Text = "تم إنشاء هذا التقرير آلياً بواسطة نظام DravoVex لإدارة وتجارة المجوهرات.",
            FontSize = 9,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 15, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        container.Children.Add(footer);

        return container;
    }

    /// <summary>
    /// Places a two-line card, with a small grey label above a bold value, into the given column of
    /// the KPI grid; the caller must already have defined that column.
    /// </summary>
    private void AddKpiItem(Grid grid, int col, string label, string val)
    {
        var panel = new StackPanel { Margin = new Thickness(5, 0, 5, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 10,
            Foreground = Brushes.DimGray,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = val,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)new BrushConverter().ConvertFrom("#92400E"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });

        Grid.SetColumn(panel, col);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Builds one bordered cell. Background is chosen in order of precedence: header, then totals,
    /// then highlight, then plain white. Text is bold for header, totals or isBold.
    /// </summary>
    private void AddTableCell(Grid grid, int col, int row, string text, bool isHighlight, bool isHeader = false, bool isTotals = false, bool isBold = false, TextAlignment align = TextAlignment.Left)
    {
        var border = new Border
        {
            Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = (Brush)new BrushConverter().ConvertFrom("#E5E7EB"),
            // Vertical separator on every column except the first
            BorderThickness = new Thickness(0, 0, col == 0 ? 0 : 1, 1)
        };

        if (isHeader)
        {
            border.Background = (Brush)new BrushConverter().ConvertFrom("#F3F4F6");
        }
        else if (isTotals)
        {
            border.Background = (Brush)new BrushConverter().ConvertFrom("#FEF3C7");
            // Totals cells swap the border color too, so the final row's bottom and separator
            // lines show in the accent color.
            border.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#D97706");
        }
        else if (isHighlight)
        {
            border.Background = (Brush)new BrushConverter().ConvertFrom("#FAFAFA");
        }
        else
        {
            border.Background = Brushes.White;
        }

        var txtBlock = new TextBlock
        {
            Text = text,
            FontSize = isHeader ? 11 : 10.5,
            FontWeight = (isHeader || isTotals || isBold) ? FontWeights.Bold : FontWeights.Normal,
            Foreground = isTotals 
                ? (Brush)new BrushConverter().ConvertFrom("#92400E") 
                : (Brush)new BrushConverter().ConvertFrom("#1F2937"),
            TextAlignment = align,
            VerticalAlignment = VerticalAlignment.Center
        };

        border.Child = txtBlock;
        Grid.SetColumn(border, col);
        // Both column and row must already exist in the grid's definitions; callers add a
        // RowDefinition before filling each row.
        Grid.SetRow(border, row);
        grid.Children.Add(border);
    }

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same empty-result check as printing, so no workbook is created for an empty
        // view.
        if (_currentRows == null || _currentRows.Count == 0)
        {
            MessageBox.Show("لا توجد بيانات لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            FileName = $"جرد_المخزون_بالأنواع_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                // The using declaration disposes the workbook when the try block exits, whether
                // saving succeeded or threw.
                using var workbook = new XLWorkbook();
                var sheet = workbook.Worksheets.Add("جرد المخزون بالأنواع");
                // Right-to-left sheet direction puts column A on the right, matching the printed
                // table's order.
                sheet.RightToLeft = true;

                // Title
                sheet.Cell(1, 1).Value = "تقرير جرد المخزون حسب الأنواع والأصناف";
                // The title is merged across columns 1 to 7, the same width as the table; row 3
                // stays empty as a gap before the headers.
                sheet.Range(1, 1, 1, 7).Merge().Style
                    .Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(XLColor.FromArgb(146, 64, 14))
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                sheet.Cell(2, 1).Value = $"تاريخ الجرد: {DateTime.Now:yyyy/MM/dd - hh:mm tt}";
                sheet.Range(2, 1, 2, 7).Merge().Style
                    .Font.SetFontSize(11).Font.SetFontColor(XLColor.Gray)
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                // Headers
                string[] headers = { "ت", "نوع القطعة", "عدد القطع", "الوزن الصافي (غ)", "الوزن القائم (غ)", "وزن الأحجار (غ)", "النسبة %" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = sheet.Cell(4, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(217, 119, 6);
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }

                // Main Rows
                int rowIdx = 5;
                foreach (var row in _currentRows)
                {
                    // Numeric values are written as numbers so Excel can sum them; the number
                    // formats below only change how they display.
                    sheet.Cell(rowIdx, 1).Value = row.Sequence;
                    sheet.Cell(rowIdx, 2).Value = row.ItemType;
                    sheet.Cell(rowIdx, 3).Value = row.PieceCount;
                    sheet.Cell(rowIdx, 4).Value = row.NetWeight;
                    sheet.Cell(rowIdx, 5).Value = row.GrossWeight;
                    sheet.Cell(rowIdx, 6).Value = row.StoneWeight;
                    // The percentage is written as formatted text with a percent sign, not as a
                    // number, so Excel will not calculate with it.
                    sheet.Cell(rowIdx, 7).Value = $"{row.WeightPercentage:F1}%";

                    sheet.Cell(rowIdx, 3).Style.NumberFormat.Format = "#,##0";
                    sheet.Cell(rowIdx, 4).Style.NumberFormat.Format = "#,##0.000";
                    sheet.Cell(rowIdx, 5).Style.NumberFormat.Format = "#,##0.000";
                    sheet.Cell(rowIdx, 6).Style.NumberFormat.Format = "#,##0.000";

                    // Data starts on sheet row 5, so even rows shade the second, fourth and
                    // following data rows, as in the printout.
                    if (rowIdx % 2 == 0)
                    {
                        sheet.Range(rowIdx, 1, rowIdx, 7).Style.Fill.BackgroundColor = XLColor.FromArgb(250, 249, 245);
                    }
                    rowIdx++;
                }

                // Totals row
                sheet.Cell(rowIdx, 1).Value = "المجموع";
                sheet.Cell(rowIdx, 2).Value = $"إجمالي ({_currentRows.Count} نوع)";
                sheet.Cell(rowIdx, 3).Value = _cachedTotalPieces;
                sheet.Cell(rowIdx, 4).Value = _cachedTotalNet;
                sheet.Cell(rowIdx, 5).Value = _cachedTotalGross;
                sheet.Cell(rowIdx, 6).Value = _cachedTotalGross - _cachedTotalNet;
                sheet.Cell(rowIdx, 7).Value = "100%";

                sheet.Cell(rowIdx, 3).Style.NumberFormat.Format = "#,##0";
                sheet.Cell(rowIdx, 4).Style.NumberFormat.Format = "#,##0.000";
                sheet.Cell(rowIdx, 5).Style.NumberFormat.Format = "#,##0.000";
                sheet.Cell(rowIdx, 6).Style.NumberFormat.Format = "#,##0.000";

                var lastRange = sheet.Range(rowIdx, 1, rowIdx, 7);
                lastRange.Style.Font.Bold = true;
                lastRange.Style.Fill.BackgroundColor = XLColor.FromArgb(254, 243, 199);
                lastRange.Style.Font.FontColor = XLColor.FromArgb(146, 64, 14);

                // Column widths are fitted only after all values, including the totals, have been
                // written, so every column fits its widest cell.
                sheet.Columns().AdjustToContents();

                workbook.SaveAs(saveDialog.FileName);
                MessageBox.Show("تم تصدير ملف الإكسل بنجاح!", "نجاح التصدير", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure while building or saving, for example a file open in another
                // program, is shown in an error box instead of crashing the window.
                MessageBox.Show("حدث خطأ أثناء تصدير الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
