/*
 * Turns one purchase-invoice DTO plus the store settings into two printable layouts of the same
 * gold purchase: an A4 FlowDocument and a fixed-width 80 mm thermal receipt built from WPF panels.
 * Both public entry points first strip ShopExpense expenses. They then read DealType once to
 * choose between the cash-purchase layout, which adds gold-value columns and lines, and the
 * on-account layout, which shows the remaining gold debt in 24K and in a base karat. Each layout
 * sums the items itself and falls back to invoice-level totals when the item list is empty. The
 * labor, expense, paid and cash-out arithmetic is written twice, once per layout, so a change in
 * one is not picked up by the other. The only state shared between calls is the static A4 brushes.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using ZalvoFen.Domain.Common;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Settings;

namespace ZalvoFen.Wpf.Services;

public static class PurchaseInvoiceRenderer
{
    // WPF Brushes
    private static readonly System.Windows.Media.Brush BrandDark = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));        // #0F172A
    /// <summary>
    /// Each brush is created once and reused by every A4 document built afterwards. The thermal
    /// receipt uses none of these fields and prints only in black and gray.
    /// </summary>
    private static readonly System.Windows.Media.Brush BrandGold = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 134, 11));       // #B8860B
    private static readonly System.Windows.Media.Brush BrandGoldLight = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 175, 55)); // #D4AF37
    private static readonly System.Windows.Media.Brush BrandHeaderBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));      // #1E293B
    /// <summary>
    /// Holds the same RGB value as BrandHeaderBg, but header fills and body text are set through
    /// separate fields.
    /// </summary>
    private static readonly System.Windows.Media.Brush TextMain = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));          // #1E293B
    private static readonly System.Windows.Media.Brush TextMuted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));       // #64748B
    private static readonly System.Windows.Media.Brush BorderLight = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));      // #E2E8F0
    private static readonly System.Windows.Media.Brush BorderDark = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));       // #CBD5E1
    /// <summary>
    /// This fill is used for odd-indexed rows of the items and expenses tables, for the notes box,
    /// and as the background of two summary rows.
    /// </summary>
    private static readonly System.Windows.Media.Brush RowAltBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));         // #F8FAFC
    private static readonly System.Windows.Media.Brush CardGoldBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 253, 247));       // #FFFDF7
    private static readonly System.Windows.Media.Brush CardGoldBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(197, 160, 89));    // #C5A059

    /// <summary>
    /// Returns the invoice without any expense whose PaymentMethod is exactly "ShopExpense". Both
    /// public renderers call this first, so the expenses table, the expense totals and the cash-out
    /// figures never include such expenses. A null or clean Expenses list returns the same instance
    /// unchanged.
    /// </summary>
    internal static PurchaseInvoiceDto WithoutShopExpenses(PurchaseInvoiceDto invoice)
    {
        // The Any check means a filtered copy is only made when at least one matching expense
        // exists.
        if (invoice.Expenses != null && invoice.Expenses.Any(e => e.PaymentMethod == "ShopExpense"))
        {
            // The record `with` expression copies every other property and swaps in a new filtered
            // list, so the list the caller passed in is not modified.
            return invoice with { Expenses = invoice.Expenses.Where(e => e.PaymentMethod != "ShopExpense").ToList() };
        }
        return invoice;
    }

    /// <summary>
    /// Creates a WPF FlowDocument structured for high-fidelity A4 document printing.
    /// </summary>
    public static FlowDocument CreateA4FlowDocument(PurchaseInvoiceDto invoice, SystemSettingsDto settings)
    {
        // The parameter is reassigned so every section builder below receives the filtered
        // invoice.
        invoice = WithoutShopExpenses(invoice);
        
        // ColumnWidth is set equal to PageWidth so the content flows in one column instead of
        // FlowDocument's default multi-column layout. With 36 units of horizontal padding per side
        // the usable width is 793.7 - 72 = 721.7, which is why the item and summary tables below
        // total 720.
        var doc = new FlowDocument
        {
            PageWidth = 793.7, // 210mm at 96 DPI
            PageHeight = 1122.5, // 297mm at 96 DPI
            ColumnWidth = 793.7,
            PagePadding = new System.Windows.Thickness(36, 32, 36, 32),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Tahoma, Arial"),
            FontSize = 11.5, // A4 professional base size
            Foreground = TextMain,
            Background = System.Windows.Media.Brushes.White,
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        // The match is case-insensitive and null-tolerant. Any other value, null included, is
        // treated as the on-account (gold-balance) deal, and that choice drives columns, labels
        // and the remaining-debt math in every section.
        var isCashDeal = string.Equals(invoice.DealType, "Cash", StringComparison.OrdinalIgnoreCase);

        // 1. Header Layout Section
        doc.Blocks.Add(CreateA4HeaderBlock(invoice, settings, isCashDeal));

        // 2. Items Layout Table Section
        doc.Blocks.Add(CreateA4ItemsSection(invoice, isCashDeal));

        // 3. Expenses Layout Section
        if (invoice.Expenses != null && invoice.Expenses.Any(e => e.Amount > 0))
        {
            // The section appears only if at least one expense is positive, but once it does, the
            // table lists every remaining expense, including zero-amount ones.
            doc.Blocks.Add(CreateA4ExpensesSection(invoice.Expenses));
        }

        // 4. High-Fidelity Final Financial Summary (The core highly detailed breakdown)
        doc.Blocks.Add(CreateA4FinalFinancialSummarySection(invoice, isCashDeal));

        // 5. Signature Footer Section
        doc.Blocks.Add(CreateA4FooterSection(invoice));

        // Block order is fixed: header, items, optional expenses, financial summary, footer.
        return doc;
    }

    /// <summary>
    /// Builds the top of the A4 page: logo, store name, contact line, gold rule and the title
    /// badge, all in one StackPanel, followed by a four-column metadata table. Settings may be null
    /// here, in which case the defaults below are used.
    /// </summary>
    private static Block CreateA4HeaderBlock(PurchaseInvoiceDto invoice, SystemSettingsDto? settings, bool isCashDeal)
    {
        var headerSection = new Section { Margin = new System.Windows.Thickness(0, 0, 0, 10) };

        // Logo & Store Title Top Centre
        var topPanel = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        
        // Only a non-blank base64 string is decoded. A string that fails to decode yields null
        // from TryLoadBitmapImage and the logo is simply left out.
        if (!string.IsNullOrWhiteSpace(settings?.StoreLogoBase64))
        {
            var logoImg = TryLoadBitmapImage(settings.StoreLogoBase64);
            if (logoImg != null)
            {
                topPanel.Children.Add(new System.Windows.Controls.Image
                {
                    Source = logoImg,
                    Height = 55,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                });
            }
        }

        // A blank or missing store name falls back to the fixed Arabic default name.
        var storeName = !string.IsNullOrWhiteSpace(settings?.StoreName) ? settings.StoreName : "مجوهرات الأفق";
        topPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = storeName,
            FontSize = 21,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = BrandDark,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        // Only the non-blank address, phone and tax number are collected. Phone and tax number get
        // an Arabic prefix, and the pieces are joined with a spaced bar.
        var contactInfo = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings?.StoreAddress)) contactInfo.Add(settings.StoreAddress);
        if (!string.IsNullOrWhiteSpace(settings?.ContactPhone)) contactInfo.Add("هاتف: " + settings.ContactPhone);
        if (!string.IsNullOrWhiteSpace(settings?.TaxNumber)) contactInfo.Add("الرقم الضريبي: " + settings.TaxNumber);

        // If none of the three settings is filled, the contact line is omitted entirely, not
        // printed empty.
        if (contactInfo.Count > 0)
        {
            topPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.Join("  |  ", contactInfo),
                FontSize = 10,
                Foreground = TextMuted,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
        }

        // A 650-wide gold rule, narrower than the 721.7 content width, and centered by the panel.
        topPanel.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Height = 2.5,
            Fill = BrandGoldLight,
            Width = 650,
            Margin = new System.Windows.Thickness(0, 8, 0, 10)
        });

        // A dark rounded badge sized to its content. It holds the fixed title plus a tag that
        // differs for cash and on-account deals.
        var titlePanel = new System.Windows.Controls.Border
        {
            Background = BrandHeaderBg,
            CornerRadius = new System.Windows.CornerRadius(5),
            Padding = new System.Windows.Thickness(24, 6, 24, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };

        var titleInner = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        titleInner.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "❖  فاتورة شراء بضاعة ذهب  ❖",
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White
        });
        // The second TextBlock sits beside the title in a horizontal panel. Under the document's
        // right-to-left flow, it follows the title in reading order.
        titleInner.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = isCashDeal ? "  [شراء نقدي]  " : "  [شراء على حساب الذهب]  ",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = BrandGoldLight,
            Margin = new System.Windows.Thickness(10, 0, 0, 0)
        });

        titlePanel.Child = titleInner;
        topPanel.Children.Add(titlePanel);

        // BlockUIContainer is what lets ordinary WPF controls such as StackPanel, Image and Border
        // sit inside a FlowDocument's block list.
        headerSection.Blocks.Add(new BlockUIContainer(topPanel));

        // Meta-data Table with high aesthetic borders
        var metaTable = new Table { CellSpacing = 0, Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        // Four equal star columns each take a quarter of the table width. Each metadata row must
        // therefore supply four cells.
        metaTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        metaTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        metaTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        metaTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        var metaRowGroup = new TableRowGroup();
        var metaRow = new TableRow();

        // The invoice number and supplier are bold and the other values semi-bold, so the
        // identifying fields stand out.
        metaRow.Cells.Add(CreateMetaCell("رقم الفاتورة:", invoice.InvoiceNumber, isBold: true));
        // The date is converted to local time and printed in a fixed year/month/day 24-hour
        // pattern, independent of culture.
        metaRow.Cells.Add(CreateMetaCell("التاريخ والوقت:", invoice.InvoiceDate.ToLocalTime().ToString("yyyy/MM/dd HH:mm")));
        metaRow.Cells.Add(CreateMetaCell("المورد / المندوب:", invoice.SupplierName, isBold: true));
        // Only the exact code "USD" gets the dollar label. Every other value, including null, is
        // labeled as Iraqi dinar.
        metaRow.Cells.Add(CreateMetaCell("العملة:", invoice.InvoiceCurrency == "USD" ? "دولار أمريكي (USD)" : "دينار عراقي (IQD)"));

        metaRowGroup.Rows.Add(metaRow);

        // Second row of meta-data if cash deal has occurred
        if (isCashDeal && invoice.GoldRate > 0)
        {
            // The second row exists only for cash deals with a positive gold rate. It shows the
            // per-gram rate with two decimals plus the currency code.
            var secondRow = new TableRow();
            secondRow.Cells.Add(CreateMetaCell("سعر غرام الذهب:", $"{invoice.GoldRate:N2} {invoice.InvoiceCurrency}"));
            secondRow.Cells.Add(CreateMetaCell("نوع التعامل:", "شراء نقدي بالكامل"));
            // Two empty cells pad the row to the table's four columns.
            secondRow.Cells.Add(new TableCell());
            secondRow.Cells.Add(new TableCell());
            metaRowGroup.Rows.Add(secondRow);
        }

        metaTable.RowGroups.Add(metaRowGroup);
        headerSection.Blocks.Add(metaTable);

        return headerSection;
    }

    /// <summary>
    /// A metadata cell is a single paragraph: a muted label followed by a space, then a dark value.
    /// Only a bottom border is drawn, so cells read as underlined fields rather than boxes.
    /// </summary>
    private static TableCell CreateMetaCell(string label, string value, bool isBold = false)
    {
        var p = new System.Windows.Documents.Paragraph
        {
            Margin = new System.Windows.Thickness(2, 2, 2, 2),
            FontSize = 10.5
        };
        p.Inlines.Add(new Run(label + " ") { Foreground = TextMuted, FontWeight = System.Windows.FontWeights.Normal });
        p.Inlines.Add(new Run(value) { Foreground = BrandDark, FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold });

        return new TableCell(p)
        {
            BorderBrush = BorderLight,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            Padding = new System.Windows.Thickness(4, 4, 4, 4)
        };
    }

    /// <summary>
    /// Builds the items table: a header row, one row per item (or a single summary row when there
    /// are no items), and a totals row. Running totals are gathered in the same loop that emits the
    /// rows.
    /// </summary>
    private static Block CreateA4ItemsSection(PurchaseInvoiceDto invoice, bool isCashDeal)
    {
        var section = new Section { Margin = new System.Windows.Thickness(0, 6, 0, 10) };
        // A null item list is treated as empty, which routes to the fallback row below.
        var items = invoice.Items ?? new List<PurchaseInvoiceItemDto>();

        // The fixed widths add up to 635 for on-account deals and 720 for cash deals (635 + 85).
        // That exactly fills the 721.7 usable width when the gold-value column is present.
        var table = new Table { CellSpacing = 0, BorderBrush = BorderDark, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 4, 0, 4) };

        // Columns: 9 base columns + 1 dynamic extra for Cash Deal = 10
        table.Columns.Add(new TableColumn { Width = new GridLength(30) });   // #
        table.Columns.Add(new TableColumn { Width = new GridLength(140) });  // اسم الصنف
        table.Columns.Add(new TableColumn { Width = new GridLength(50) });   // العيار
        table.Columns.Add(new TableColumn { Width = new GridLength(75) });   // الوزن القائم (غ)
        table.Columns.Add(new TableColumn { Width = new GridLength(75) });   // الصافي 24 (غ)
        table.Columns.Add(new TableColumn { Width = new GridLength(45) });   // القطع
        table.Columns.Add(new TableColumn { Width = new GridLength(70) });   // نوع الأجرة
        table.Columns.Add(new TableColumn { Width = new GridLength(70) });   // أجرة الوحدة
        table.Columns.Add(new TableColumn { Width = new GridLength(80) });   // إجمالي الأجرة
        // The optional column is added under the same isCashDeal test as the optional header, data
        // and total cells. All four must stay in step, or rows will have a different cell count
        // than the table has columns.
        if (isCashDeal)
            table.Columns.Add(new TableColumn { Width = new GridLength(85) }); // قيمة الذهب

        // Header row group
        var headGroup = new TableRowGroup();
        var headRow = new TableRow { Background = BrandHeaderBg };
        headRow.Cells.Add(CreateHeaderCell("#"));
        headRow.Cells.Add(CreateHeaderCell("اسم الصنف"));
        headRow.Cells.Add(CreateHeaderCell("العيار"));
        headRow.Cells.Add(CreateHeaderCell("الوزن القائم (غ)"));
        headRow.Cells.Add(CreateHeaderCell("الصافي 24 (غ)"));
        headRow.Cells.Add(CreateHeaderCell("القطع"));
        headRow.Cells.Add(CreateHeaderCell("نوع الأجرة"));
        headRow.Cells.Add(CreateHeaderCell("أجرة الوحدة"));
        headRow.Cells.Add(CreateHeaderCell("إجمالي الأجرة"));
        if (isCashDeal)
            headRow.Cells.Add(CreateHeaderCell("قيمة الذهب"));

        headGroup.Rows.Add(headRow);
        table.RowGroups.Add(headGroup);

        // Data rows
        var dataGroup = new TableRowGroup();

        // The totals are accumulated across items and printed in the totals row. In the no-items
        // branch they are set from invoice-level fields instead.
        decimal totalWeight = 0;
        decimal totalPure = 0;
        int totalPieces = 0;
        decimal totalLaborUSD = 0;
        decimal totalLaborIQD = 0;
        decimal totalAmount = 0;

        if (items.Count == 0)
        {
            // Fallback if items list is empty but in-place values exist
            var singleRow = new TableRow { Background = System.Windows.Media.Brushes.White };
            // The single cell spans every column, so this count must match the number of columns
            // added above.
            var totalCols = isCashDeal ? 10 : 9;
            var cell = new TableCell(
                new System.Windows.Documents.Paragraph(new Run($"بيانات الفاتورة الإجمالية: وزن قائم {invoice.TotalWeight:N3} غرام | المبلغ: {invoice.TotalAmount:N2} {invoice.InvoiceCurrency}"))
                {
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Foreground = TextMuted,
                    FontStyle = System.Windows.FontStyles.Italic,
                    Padding = new System.Windows.Thickness(8)
                }
            )
            {
                ColumnSpan = totalCols,
                BorderBrush = BorderLight,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1)
            };
            singleRow.Cells.Add(cell);
            dataGroup.Rows.Add(singleRow);
            totalWeight = invoice.TotalWeight;
            // When the invoice carries no pure weight, the gross weight is scaled by 0.875. For
            // example, 10 g gross prints as 8.750 g pure.
            totalPure = invoice.TotalPureWeight > 0 ? invoice.TotalPureWeight : invoice.TotalWeight * 0.875m;
            // Pieces, labor and amount are zeroed here. The totals row therefore shows "-" for
            // pieces, "0.00" for labor and zero for the gold value.
            totalPieces = 0;
            totalLaborUSD = 0;
            totalLaborIQD = 0;
            totalAmount = 0;
        }
        else
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Rows at odd indexes (the 2nd, 4th and so on) get the alternate background,
                // giving striped rows starting with a white first row.
                var row = new TableRow { Background = i % 2 == 1 ? RowAltBg : System.Windows.Media.Brushes.White };

                totalWeight += item.Weight;
                var pureWeight = item.PureWeight;
                totalPure += pureWeight;
                // An item with zero or negative PieceCount is counted as one piece. For example,
                // counts of 0 and 3 give a total of 4.
                totalPieces += item.PieceCount > 0 ? item.PieceCount : 1;
                // Labor is bucketed by currency: exactly "USD" goes to dollars, and anything else
                // is added to the dinar total.
                if (item.LaborCurrency == "USD") totalLaborUSD += item.EffectiveLabor;
                else totalLaborIQD += item.EffectiveLabor;
                // Item amounts are only summed for cash deals, which are the only deals that print
                // the gold-value column.
                if (isCashDeal)
                    totalAmount += item.Amount;

                // Compute per-unit labor display
                string laborTypeText;
                string laborPerUnit;
                // The labor type is chosen in this order: per-piece flag, then per-gram when there
                // is labor and a positive weight, then a lump sum when there is labor but no
                // weight, and otherwise no labor.
                if (item.IsPerPieceLabor)
                {
                    laborTypeText = "بالقطعة";
                    laborPerUnit = $"{item.PieceLaborCost:N2} {item.LaborCurrency}";
                }
                else if (item.EffectiveLabor > 0 && item.Weight > 0)
                {
                    // The per-gram rate is derived, not stored. For example, 50.00 labor on 12.5 g
                    // prints as 4.00 per gram.
                    var perGram = item.EffectiveLabor / item.Weight;
                    laborTypeText = "بالغرام";
                    laborPerUnit = $"{perGram:N2} {item.LaborCurrency}";
                }
                else if (item.EffectiveLabor > 0)
                {
                    laborTypeText = "إجمالية";
                    laborPerUnit = $"{item.EffectiveLabor:N2} {item.LaborCurrency}";
                }
                else
                {
                    laborTypeText = "بدون أجرة";
                    // With no labor, the unit column prints "0.00" without any currency code.
                    laborPerUnit = "0.00";
                }

                // The row number is one-based: index 0 prints as 1.
                row.Cells.Add(CreateDataCell((i + 1).ToString(), System.Windows.TextAlignment.Center));
                row.Cells.Add(CreateDataCell(item.ItemType, System.Windows.TextAlignment.Right, isBold: true));
                row.Cells.Add(CreateDataCell($"{item.Karat}K", System.Windows.TextAlignment.Center));
                row.Cells.Add(CreateDataCell(item.Weight.ToString("N3"), System.Windows.TextAlignment.Right, isBold: true));
                row.Cells.Add(CreateDataCell(pureWeight.ToString("N3"), System.Windows.TextAlignment.Right));
                // This displays the same at-least-one rule used for the pieces total, so the
                // column adds up to the total shown.
                row.Cells.Add(CreateDataCell(item.PieceCount > 0 ? item.PieceCount.ToString() : "1", System.Windows.TextAlignment.Center));
                row.Cells.Add(CreateDataCell(laborTypeText, System.Windows.TextAlignment.Center));
                row.Cells.Add(CreateDataCell(laborPerUnit, System.Windows.TextAlignment.Right));
                // Total labor is bold only when it is positive, which makes zero-labor rows
                // visually quieter.
                row.Cells.Add(CreateDataCell($"{item.EffectiveLabor:N2} {item.LaborCurrency}", System.Windows.TextAlignment.Right, isBold: item.EffectiveLabor > 0));
                if (isCashDeal)
                    row.Cells.Add(CreateDataCell($"{item.Amount:N2} {invoice.InvoiceCurrency}", System.Windows.TextAlignment.Right, isBold: true));

                dataGroup.Rows.Add(row);
            }
        }

        // Net Total Summary Row
        var totalsRow = new TableRow { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)) };
        // The label spans the first three columns (number, name and karat). That leaves six cells
        // below, plus the optional gold-value cell, to fill the 9 or 10 columns.
        totalsRow.Cells.Add(CreateTotalCell("المجموع", System.Windows.TextAlignment.Center, colSpan: 3));
        totalsRow.Cells.Add(CreateTotalCell($"{totalWeight:N3} غ", System.Windows.TextAlignment.Right));
        totalsRow.Cells.Add(CreateTotalCell($"{totalPure:N3} غ", System.Windows.TextAlignment.Right));
        // A zero pieces total, which only occurs in the no-items fallback, prints as a dash.
        totalsRow.Cells.Add(CreateTotalCell(totalPieces > 0 ? totalPieces.ToString() : "-", System.Windows.TextAlignment.Center));
        totalsRow.Cells.Add(CreateTotalCell("-", System.Windows.TextAlignment.Center)); // نوع الأجرة
        totalsRow.Cells.Add(CreateTotalCell("-", System.Windows.TextAlignment.Center)); // أجرة الوحدة

        // When both currencies have labor, they are joined with a plus. Dollars use two decimals
        // and dinars none, so 12.5 USD and 25000 IQD print as "12.50 $ + 25,000" followed by the
        // IQD suffix. The group separator follows the current culture.
        var totalsLabor = totalLaborUSD > 0 && totalLaborIQD > 0
            ? $"{totalLaborUSD:N2} $ + {totalLaborIQD:N0} د.ع"
            : totalLaborUSD > 0
                ? $"{totalLaborUSD:N2} $"
                : totalLaborIQD > 0
                    ? $"{totalLaborIQD:N0} د.ع"
                    : "0.00";
        totalsRow.Cells.Add(CreateTotalCell(totalsLabor, System.Windows.TextAlignment.Right));
        if (isCashDeal)
            totalsRow.Cells.Add(CreateTotalCell($"{totalAmount:N2} {invoice.InvoiceCurrency}", System.Windows.TextAlignment.Right));

        // The totals row is appended to the same row group as the data rows, after the last item.
        dataGroup.Rows.Add(totalsRow);
        table.RowGroups.Add(dataGroup);

        section.Blocks.Add(table);
        return section;
    }

    /// <summary>
    /// A header cell has white bold centered text. Only the right and bottom borders are drawn, so
    /// adjacent cells share single lines inside the table's outer border.
    /// </summary>
    private static TableCell CreateHeaderCell(string text)
    {
        return new TableCell(new System.Windows.Documents.Paragraph(new Run(text))
        {
            TextAlignment = System.Windows.TextAlignment.Center,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 10,
            Margin = new System.Windows.Thickness(0)
        })
        {
            Padding = new System.Windows.Thickness(4, 5, 4, 5),
            BorderBrush = BorderDark,
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 1)
        };
    }

    /// <summary>
    /// A data cell uses the same right and bottom border scheme as the header cell, but in the
    /// lighter border color. Alignment and weight are chosen by the caller.
    /// </summary>
    private static TableCell CreateDataCell(string text, System.Windows.TextAlignment align, bool isBold = false)
    {
        return new TableCell(new System.Windows.Documents.Paragraph(new Run(text))
        {
            TextAlignment = align,
            FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = BrandDark,
            FontSize = 10,
            Margin = new System.Windows.Thickness(0)
        })
        {
            Padding = new System.Windows.Thickness(4, 4, 4, 4),
            BorderBrush = BorderLight,
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 1)
        };
    }

    /// <summary>
    /// A totals cell also draws a top border, which separates the totals from the last data row.
    /// colSpan lets a label cover several columns.
    /// </summary>
    private static TableCell CreateTotalCell(string text, System.Windows.TextAlignment align, int colSpan = 1)
    {
        return new TableCell(new System.Windows.Documents.Paragraph(new Run(text))
        {
            TextAlignment = align,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = BrandDark,
            FontSize = 10,
            Margin = new System.Windows.Thickness(0)
        })
        {
            ColumnSpan = colSpan,
            Padding = new System.Windows.Thickness(4, 5, 4, 5),
            BorderBrush = BorderDark,
            BorderThickness = new System.Windows.Thickness(0, 1, 1, 1)
        };
    }

    /// <summary>
    /// Maps the stored payment method to an Arabic label. Any unmatched value, null included, gets
    /// the last, deferred label. ShopExpense never reaches here because it is filtered out first.
    /// </summary>
    private static string ExpensePaymentText(string? paymentMethod) => paymentMethod switch
    {
        "WithLabor" => "مع الأجور",
        "Cash" => "نقداً من الصندوق",
        "SupplierAccount" => "على حساب المورد",
        _ => "آجل"
    };

    /// <summary>
    /// Builds the titled expenses table. It lists each expense and ends with one totals row that
    /// sums amounts per currency.
    /// </summary>
    private static Block CreateA4ExpensesSection(List<PurchaseExpenseDto> expenses)
    {
        var section = new Section { Margin = new System.Windows.Thickness(0, 6, 0, 8) };

        // Section Title
        var p = new System.Windows.Documents.Paragraph(new Run("❖  المصاريف الإضافية الملحقة بالفاتورة"))
        {
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 11.5,
            Foreground = BrandHeaderBg,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        };
        section.Blocks.Add(p);

        // The six fixed widths add up to 680, slightly narrower than the items and summary tables.
        var table = new Table { CellSpacing = 0, BorderBrush = BorderDark, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 2, 0, 4) };
        // Columns: 6 total
        table.Columns.Add(new TableColumn { Width = new GridLength(30) });   // #
        table.Columns.Add(new TableColumn { Width = new GridLength(110) });  // نوع المصروف
        table.Columns.Add(new TableColumn { Width = new GridLength(285) });  // البيان والوصف
        table.Columns.Add(new TableColumn { Width = new GridLength(85) });   // المبلغ
        table.Columns.Add(new TableColumn { Width = new GridLength(55) });   // العملة
        table.Columns.Add(new TableColumn { Width = new GridLength(115) });  // طريقة السداد

        var headGroup = new TableRowGroup();
        // The header fill is a lighter slate than the items table's header, which separates the
        // two tables visually.
        var headRow = new TableRow { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)) };
        headRow.Cells.Add(CreateHeaderCell("#"));
        headRow.Cells.Add(CreateHeaderCell("نوع المصروف"));
        headRow.Cells.Add(CreateHeaderCell("البيان والوصف"));
        headRow.Cells.Add(CreateHeaderCell("المبلغ"));
        headRow.Cells.Add(CreateHeaderCell("العملة"));
        headRow.Cells.Add(CreateHeaderCell("طريقة السداد"));
        headGroup.Rows.Add(headRow);
        table.RowGroups.Add(headGroup);

        var dataGroup = new TableRowGroup();
        decimal totalUSD = 0;
        decimal totalIQD = 0;

        for (int i = 0; i < expenses.Count; i++)
        {
            var exp = expenses[i];
            var row = new TableRow { Background = i % 2 == 1 ? RowAltBg : System.Windows.Media.Brushes.White };

            // Only exactly "USD" counts toward the dollar total. Every other currency value is
            // summed as dinars.
            if (exp.Currency == "USD") totalUSD += exp.Amount;
            else totalIQD += exp.Amount;

            var paymentText = ExpensePaymentText(exp.PaymentMethod);

            row.Cells.Add(CreateDataCell((i + 1).ToString(), System.Windows.TextAlignment.Center));
            row.Cells.Add(CreateDataCell(exp.ExpenseType, System.Windows.TextAlignment.Right, isBold: true));
            row.Cells.Add(CreateDataCell(exp.Description, System.Windows.TextAlignment.Right));
            // The amount is printed with two decimals and no suffix. The currency shows in its own
            // column.
            row.Cells.Add(CreateDataCell($"{exp.Amount:N2}", System.Windows.TextAlignment.Right, isBold: true));
            row.Cells.Add(CreateDataCell(exp.Currency, System.Windows.TextAlignment.Center));
            row.Cells.Add(CreateDataCell(paymentText, System.Windows.TextAlignment.Center));

            dataGroup.Rows.Add(row);
        }

        // Total Sum Row
        var totalRow = new TableRow { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)) };
        totalRow.Cells.Add(CreateTotalCell("إجمالي المصاريف", System.Windows.TextAlignment.Center, colSpan: 3));

        // If neither total is positive, the last branch still runs and prints a zero dinar total.
        string totalText = "";
        if (totalUSD > 0 && totalIQD > 0)
            totalText = $"{totalUSD:N2} $  |  {totalIQD:N0} د.ع";
        else if (totalUSD > 0)
            totalText = $"{totalUSD:N2} $";
        else
            totalText = $"{totalIQD:N0} د.ع";

        // The two spans of three cover all six columns: number/type/description for the label, and
        // amount/currency/payment for the value.
        totalRow.Cells.Add(CreateTotalCell(totalText, System.Windows.TextAlignment.Right, colSpan: 3));

        dataGroup.Rows.Add(totalRow);
        table.RowGroups.Add(dataGroup);
        section.Blocks.Add(table);
        return section;
    }

    /// <summary>
    /// Builds a payments panel with one colored pill each for dinars, dollars and gold when they
    /// are positive, or a muted italic notice when none is.
    /// </summary>
    private static Block CreateA4PaymentsSection(PurchaseInvoiceDto invoice)
    {
        var section = new Section { Margin = new System.Windows.Thickness(0, 6, 0, 8) };

        // Section Title
        var p = new System.Windows.Documents.Paragraph(new Run("❖  تفاصيل التسديد والمدفوعات"))
        {
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 11.5,
            Foreground = BrandHeaderBg,
            Margin = new System.Windows.Thickness(0, 0, 0, 4)
        };
        section.Blocks.Add(p);

        // Display Payment items as highly colorful pills
        var paymentsContainer = new System.Windows.Controls.Border
        {
            BorderBrush = BorderLight,
            BorderThickness = new System.Windows.Thickness(1),
            Background = System.Windows.Media.Brushes.White,
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            CornerRadius = new System.Windows.CornerRadius(4)
        };

        var paymentRow = new System.Windows.Controls.StackPanel();
        
        var paidIQD = invoice.PaidAmountIQD;
        var paidUSD = invoice.PaidAmountUSD;
        var paidGold = invoice.PaidAmountGold;

        // The notice is used only when all three paid amounts are zero or negative.
        if (paidIQD <= 0 && paidUSD <= 0 && paidGold <= 0)
        {
            var noPaymentText = new System.Windows.Controls.TextBlock
            {
                Text = "لم يتم تسجيل أي تسديد نقدي أو ذهب لهذه الفاتورة (المدفوع: صفر).",
                Foreground = TextMuted,
                FontStyle = System.Windows.FontStyles.Italic,
                FontSize = 10.5
            };
            paymentRow.Children.Add(noPaymentText);
        }
        else
        {
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The column index advances only when a pill is added, so the pills fill the first
            // free columns with no gaps. Because flow is right-to-left, column 0 is on the right.
            int colIndex = 0;
            if (paidIQD > 0)
            {
                var pill = CreatePaymentPill("النقد المدفوع (بالدينار):", $"{paidIQD:N0} د.ع", "#0284C7");
                System.Windows.Controls.Grid.SetColumn(pill, colIndex++);
                grid.Children.Add(pill);
            }
            if (paidUSD > 0)
            {
                var pill = CreatePaymentPill("النقد المدفوع (بالدولار):", $"{paidUSD:N2} $", "#059669");
                System.Windows.Controls.Grid.SetColumn(pill, colIndex++);
                grid.Children.Add(pill);
            }
            if (paidGold > 0)
            {
                // The gold converted is the purchase-time amount when set, falling back to the
                // current paid gold. The karat purity is rounded to three decimals before
                // conversion.
                var paidGoldPure = GoldHelper.To24kEquivalent(invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold, Math.Round(GoldHelper.GetPurity(invoice.PaidGoldKarat), 3));
                var pill = CreatePaymentPill("الذهب المسلّم للمورد:", $"{(invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold):N3} غ ({invoice.PaidGoldKarat}K)  |  خالص 24: {paidGoldPure:N3} غ", "#D97706");
                System.Windows.Controls.Grid.SetColumn(pill, colIndex++);
                grid.Children.Add(pill);
            }

            paymentRow.Children.Add(grid);
        }

        paymentsContainer.Child = paymentRow;
        section.Blocks.Add(new BlockUIContainer(paymentsContainer));

        return section;
    }

    /// <summary>
    /// Builds a bordered card with a small muted label above a bold value, both tinted by an accent
    /// color given as a hex string.
    /// </summary>
    private static System.Windows.Controls.Border CreatePaymentPill(string label, string value, string accentColorHex)
    {
        // BrushConverter parses the hex string into a brush. The result is used for both the card
        // border and the value text.
        var accentBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(accentColorHex)!;
        
        // The background has alpha 16 of 255, a faint tint over whatever lies behind the card.
        var border = new System.Windows.Controls.Border
        {
            BorderBrush = accentBrush,
            BorderThickness = new System.Windows.Thickness(1),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(16, 15, 23, 42)), // Translucent slate
            Padding = new System.Windows.Thickness(8, 6, 8, 6),
            Margin = new System.Windows.Thickness(4, 0, 4, 0),
            CornerRadius = new System.Windows.CornerRadius(4)
        };

        var s = new System.Windows.Controls.StackPanel();
        s.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontSize = 9.5,
            Foreground = TextMuted
        });
        s.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = value,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = accentBrush,
            Margin = new System.Windows.Thickness(0, 2, 0, 0)
        });

        border.Child = s;
        return border;
    }

    /// <summary>
    /// Builds the two-column financial summary. It shows the gold value or gold weight due, labor
    /// paid and remaining, expenses, amounts paid to the supplier, total cash out of the cashbox,
    /// and what remains owed to the supplier. All figures are derived first, then rendered as rows.
    /// </summary>
    private static Block CreateA4FinalFinancialSummarySection(PurchaseInvoiceDto invoice, bool isCashDeal)
    {
        var section = new Section { Margin = new System.Windows.Thickness(0, 8, 0, 8) };

        // Weights
        var totalWeight = invoice.TotalWeight;
        // Pure weight is chosen in order: the invoice total, then the sum of item pure weights,
        // then gross × 0.875. For example, no stored total with items of 8.75 g and 4.375 g pure
        // gives 13.125 g.
        var totalPure = invoice.TotalPureWeight > 0
            ? invoice.TotalPureWeight
            : (invoice.Items != null && invoice.Items.Count > 0 ? invoice.Items.Sum(i => i.PureWeight) : totalWeight * 0.875m);

        // Derive base purity (default 875 for 21K)
        int baseKarat = 21;
        if (invoice.Items != null && invoice.Items.Count > 0)
        {
            // The heaviest item decides the base karat. On equal weights, the stable sort keeps
            // the first in list order. An item karat of zero or less keeps the default of 21.
            var primaryItem = invoice.Items.OrderByDescending(i => i.Weight).FirstOrDefault();
            if (primaryItem != null && primaryItem.Karat > 0) baseKarat = primaryItem.Karat;
        }
        // The resulting purity is used in parts per thousand by the remaining-gold formula. When
        // the lookup fails, 875 stands in for 21K.
        var purityDecimal = GoldHelper.TryGetPurity(baseKarat, out var pVal) ? pVal : 875m;

        // Gold math
        var totalGoldVal = invoice.TotalGoldValue > 0 ? invoice.TotalGoldValue : (isCashDeal ? invoice.TotalAmount : (invoice.Items != null ? invoice.Items.Sum(i => i.Amount) : 0m));

        // Labor math
        var laborUSD = invoice.TotalLaborUSD;
        var laborIQD = invoice.TotalLaborIQD;
        // Item labor is summed only when both invoice labor totals are zero. If either is nonzero,
        // the invoice figures are used as they are.
        if (invoice.Items != null && (laborUSD == 0 && laborIQD == 0))
        {
            foreach (var item in invoice.Items)
            {
                if (item.LaborCurrency == "USD") laborUSD += item.EffectiveLabor;
                else laborIQD += item.EffectiveLabor;
            }
        }

        // Expenses math
        decimal expIQD = 0, expUSD = 0;
        // All expenses feed the displayed totals. Only those paid with method "Cash" also count
        // toward money leaving the cashbox.
        decimal expCashIQD = 0, expCashUSD = 0;
        if (invoice.Expenses != null)
        {
            foreach (var exp in invoice.Expenses)
            {
                if (exp.Currency == "USD")
                {
                    expUSD += exp.Amount;
                    if (exp.PaymentMethod == "Cash") expCashUSD += exp.Amount;
                }
                else
                {
                    expIQD += exp.Amount;
                    if (exp.PaymentMethod == "Cash") expCashIQD += exp.Amount;
                }
            }
        }

        // Use the purchase-time amount (before any return deduction) for this ledger table
        var paidGoldUsed = (invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold);
        var paidUSD = invoice.PaidAmountUSD;
        var paidIQD = invoice.PaidAmountIQD;

        // Combined totals
        bool hasMergedExp = invoice.MergedExpensesIQD > 0 || invoice.MergedExpensesUSD > 0;
        // Merged expenses are folded into the labor totals. From here on, the "labor" figures mean
        // labor plus merged expenses.
        decimal combinedTotalLaborIQD = laborIQD + invoice.MergedExpensesIQD;
        decimal combinedTotalLaborUSD = laborUSD + invoice.MergedExpensesUSD;

        // Paid labor defaults to the full combined amount
        decimal laborPaidIQD = invoice.LaborPaidIQD ?? combinedTotalLaborIQD;
        // A null paid figure means fully paid, which makes the remaining amount zero. For example,
        // combined 50,000 with LaborPaidIQD 30,000 leaves 20,000 remaining.
        decimal laborPaidUSD = invoice.LaborPaidUSD ?? combinedTotalLaborUSD;

        // Paying more than the combined total is clamped, so the remaining amount is never shown
        // as negative.
        decimal remainingLaborIQD = Math.Max(0, combinedTotalLaborIQD - laborPaidIQD);
        decimal remainingLaborUSD = Math.Max(0, combinedTotalLaborUSD - laborPaidUSD);

        // If amount is settled, remaining is 0
        if (invoice.IsAmountSettled)
        {
            // Settlement zeroes only the remaining labor. The paid labor figures stay as computed
            // and still count toward cash out.
            remainingLaborIQD = 0m;
            remainingLaborUSD = 0m;
        }

        // Actual disbursed from cashboxes = direct cash + paid labor + cash-paid expenses
        var totalCashOutIQD = paidIQD + laborPaidIQD + expCashIQD;
        // For example, 100,000 paid directly, 50,000 labor paid and 10,000 of cash expenses give
        // 160,000 IQD out of the cashbox. Each currency is summed separately and never converted.
        var totalCashOutUSD = paidUSD + laborPaidUSD + expCashUSD;

        // Gold paid scenarios
        var paidGoldPure = paidGoldUsed > 0
            ? GoldHelper.To24kEquivalent(paidGoldUsed, Math.Round(GoldHelper.GetPurity(invoice.PaidGoldKarat), 3))
            : 0m;

        // Cash deals owe no gold, so the remaining gold is forced to zero. Otherwise, overpaid
        // gold is clamped at zero.
        var remainingGoldPure = isCashDeal ? 0m : Math.Max(0m, totalPure - paidGoldPure);
        // This restates pure grams in the base karat. For example, 17.5 g pure owed minus 10 g
        // pure paid leaves 7.5 g, and at purity 875 that is 7.5 × 1000 / 875 = 8.571 g of 21K.
        var remainingGoldInBaseKarat = purityDecimal > 0 ? (remainingGoldPure * 1000m) / purityDecimal : 0m;

        // The remaining money debt is taken from the invoice as it is. It is not recomputed from
        // the figures above.
        var remainingDebtIQD = invoice.SupplierRemainingDebtIQD;
        var remainingDebtUSD = invoice.SupplierRemainingDebtUSD;

        // Section Title
        var title = new System.Windows.Documents.Paragraph(new Run("❖  الملخص المالي"))
        {
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 12,
            Foreground = BrandDark,
            Margin = new System.Windows.Thickness(0, 2, 0, 4)
        };
        section.Blocks.Add(title);

        // Build the highly aesthetic summary table
        var table = new Table { CellSpacing = 0, BorderBrush = BorderDark, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 2, 0, 4) };
        // The two columns total 720, the same width as the cash-deal items table.
        table.Columns.Add(new TableColumn { Width = new GridLength(270) }); // Label
        table.Columns.Add(new TableColumn { Width = new GridLength(450) }); // Value

        var groupHeader = new TableRowGroup();
        var rowHeader = new TableRow { Background = BrandHeaderBg };
        rowHeader.Cells.Add(CreateSummaryHeaderCell("البيان المالي", System.Windows.TextAlignment.Right));
        rowHeader.Cells.Add(CreateSummaryHeaderCell("المبلغ / القيمة", System.Windows.TextAlignment.Left));
        groupHeader.Rows.Add(rowHeader);
        table.RowGroups.Add(groupHeader);

        var groupData = new TableRowGroup();

        // 1. Value / base weight of items
        var goldLabel = isCashDeal ? "قيمة الذهب المشترى:" : "وزن الذهب المستحق:";

        // Cash deals show the gold's money value (two decimals in dollars, none in dinars).
        // On-account deals show gross and pure weight to three decimals.
        string goldText = isCashDeal
            ? (invoice.InvoiceCurrency == "USD" ? $"{totalGoldVal:N2} $" : $"{totalGoldVal:N0} د.ع")
            : $"{totalWeight:N3} غ قائم  |  {totalPure:N3} غ خالص (24K)";

        // The nullable pattern `is > 0m` is false for null, so the offset note is added only for a
        // positive offset on a cash deal.
        if (isCashDeal && invoice.GoldOffsetPure is > 0m)
            goldText += $"  |  مقاصة {invoice.GoldOffsetPure:N3} غ خالص من ذمة المورد، المطلوب ثمنه: {(invoice.InvoiceCurrency == "USD" ? $"{invoice.GoldValueDue:N2} $" : $"{invoice.GoldValueDue:N0} د.ع")}";

        groupData.Rows.Add(CreateSummaryRow(goldLabel, goldText));

        // 2. Labor total and Remaining
        string laborText;
        // When both currencies are zero, the text is a zero dinar value.
        if (combinedTotalLaborUSD > 0 && combinedTotalLaborIQD > 0) laborText = $"{combinedTotalLaborUSD:N2} $  |  {combinedTotalLaborIQD:N0} د.ع";
        else if (combinedTotalLaborUSD > 0) laborText = $"{combinedTotalLaborUSD:N2} $";
        else if (combinedTotalLaborIQD > 0) laborText = $"{combinedTotalLaborIQD:N0} د.ع";
        else laborText = "0 د.ع";

        // The default label depends on settlement and on whether merged expenses are part of the
        // total. It is replaced below when anything remains unpaid.
        var laborLabel = invoice.IsAmountSettled ? "إجمالي أجور الصياغة:" : (hasMergedExp ? "مجموع الأجور والمصاريف المدفوع:" : "إجمالي أجور الصياغة المدفوعة:");

        // When labor remains unpaid, each currency with a positive total gets a "total — paid —
        // remaining" segment, and the segments are joined with a bar.
        if (remainingLaborUSD > 0 || remainingLaborIQD > 0)
        {
            laborLabel = hasMergedExp ? "الأجور والمصاريف (المدفوع والمتبقي):" : "أجور الصياغة (المدفوع والمتبقي):";
            var parts = new List<string>();
            if (combinedTotalLaborUSD > 0) parts.Add($"{combinedTotalLaborUSD:N2} $ — المدفوع {laborPaidUSD:N2} $ — المتبقي {remainingLaborUSD:N2} $");
            if (combinedTotalLaborIQD > 0) parts.Add($"{combinedTotalLaborIQD:N0} د.ع — المدفوع {laborPaidIQD:N0} د.ع — المتبقي {remainingLaborIQD:N0} د.ع");
            laborText = string.Join("  |  ", parts);
        }

        // The trailing arguments leave the text style at its defaults and only set the striped
        // background.
        groupData.Rows.Add(CreateSummaryRow(laborLabel, laborText, false, null, null, RowAltBg));

        // 3. Shop Additional Expenses
        var expensesText = (expUSD > 0 && expIQD > 0)
            ? $"{expUSD:N2} $  |  {expIQD:N0} د.ع"
            : (expUSD > 0 ? $"{expUSD:N2} $" : (expIQD > 0 ? $"{expIQD:N0} د.ع" : "-"));

        // The expenses row is added only when some expense is positive. When merged expenses
        // exist, the label notes that the expenses are already inside the labor total above.
        if (expUSD > 0 || expIQD > 0)
        {
            groupData.Rows.Add(CreateSummaryRow(hasMergedExp ? "المصاريف الإضافية (ضمن المجموع أعلاه):" : "المصاريف الإضافية:", expensesText));
        }

        // 4. Paid amounts
        var paidText = "";
        // The gold part uses the purchase-time amount and shows its karat. Cash parts follow,
        // joined with a bar.
        if (paidGoldUsed > 0)
            paidText = $"{paidGoldUsed:N3} غ ({invoice.PaidGoldKarat}K)";

        var paidCashText = "";
        if (paidUSD > 0 && paidIQD > 0)
            paidCashText = $"{paidUSD:N2} $  |  {paidIQD:N0} د.ع";
        else if (paidUSD > 0) paidCashText = $"{paidUSD:N2} $";
        else if (paidIQD > 0) paidCashText = $"{paidIQD:N0} د.ع";

        if (!string.IsNullOrEmpty(paidCashText))
        {
            paidText = string.IsNullOrEmpty(paidText) ? paidCashText : paidText + "  |  " + paidCashText;
        }

        // When nothing at all was paid, the row shows a zero dinar value instead of an empty cell.
        if (string.IsNullOrEmpty(paidText)) paidText = "0 د.ع";
        groupData.Rows.Add(CreateSummaryRow("المبلغ المدفوع للمورد:", paidText, false, null, null, RowAltBg));

        // 5. Final disbursements (out of cashboxes)
        string disbursedStr;
        // Each currency appears only if positive. If both are zero, the text is a zero dinar
        // value.
        if (totalCashOutUSD > 0 && totalCashOutIQD > 0) disbursedStr = $"{totalCashOutUSD:N2} $  |  {totalCashOutIQD:N0} د.ع";
        else if (totalCashOutUSD > 0) disbursedStr = $"{totalCashOutUSD:N2} $";
        else if (totalCashOutIQD > 0) disbursedStr = $"{totalCashOutIQD:N0} د.ع";
        else disbursedStr = "0 د.ع";

        // The amber text and background brushes are created for each document and used only for
        // the cash-out row.
        var cashOutBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9));
        var cashOutBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199));
        // Bold 11-point text and the amber fill make this row stand out more than the normal
        // 10.5-point rows.
        groupData.Rows.Add(CreateSummaryRow("إجمالي النقد الخارج من الصندوق:", disbursedStr, true, cashOutBrush, cashOutBrush, cashOutBg, 11.0));

        // 6. Gold Debt / Settlement Summary at Creation
        string remainingText;
        // On-account deals always show the remaining gold in 24K and in the base karat. A money
        // balance is appended when either debt figure is nonzero, negative values included.
        if (!isCashDeal)
        {
            remainingText = $"{remainingGoldPure:N3} غ خالص (24K)  |  {remainingGoldInBaseKarat:N3} غ ({baseKarat}K) — رصيد الذهب عند تسجيل الفاتورة";
            if (remainingDebtUSD != 0 || remainingDebtIQD != 0)
            {
                var moneyRemStr = (remainingDebtUSD != 0 && remainingDebtIQD != 0)
                    ? $"{remainingDebtUSD:N2} $  |  {remainingDebtIQD:N0} د.ع"
                    : (remainingDebtUSD != 0 ? $"{remainingDebtUSD:N2} $" : $"{remainingDebtIQD:N0} د.ع");
                remainingText += "  |  نقد: " + moneyRemStr;
            }
        }
        else
        {
            // Cash deals show only the money debt. With both figures at zero, the dinar branch
            // prints a zero dinar value.
            remainingText = (remainingDebtUSD != 0 && remainingDebtIQD != 0)
                ? $"{remainingDebtUSD:N2} $  |  {remainingDebtIQD:N0} د.ع"
                : (remainingDebtUSD != 0 ? $"{remainingDebtUSD:N2} $" : $"{remainingDebtIQD:N0} د.ع");
        }

        var debtBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
        var debtBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
        groupData.Rows.Add(CreateSummaryRow("المتبقي بذمة المحل للمورد:", remainingText, true, debtBrush, debtBrush, debtBg, 11.0));

        table.RowGroups.Add(groupData);
        section.Blocks.Add(table);

        return section;
    }

    /// <summary>
    /// The summary header cells get wider horizontal padding (10) than the item table headers (4),
    /// matching the summary body cells.
    /// </summary>
    private static TableCell CreateSummaryHeaderCell(string text, System.Windows.TextAlignment align)
    {
        return new TableCell(new System.Windows.Documents.Paragraph(new Run(text))
        {
            TextAlignment = align,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 10,
            Margin = new System.Windows.Thickness(0)
        })
        {
            Padding = new System.Windows.Thickness(10, 5, 10, 5),
            BorderBrush = BorderDark,
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 1)
        };
    }

    /// <summary>
    /// Builds one label/value row. A null brush falls back to white for the background and to
    /// TextMain for the text. The label has a right border and the value does not, so the row reads
    /// as a single two-part line.
    /// </summary>
    private static TableRow CreateSummaryRow(
        string label,
        string value,
        bool isBold = false,
        System.Windows.Media.Brush? labelBrush = null,
        System.Windows.Media.Brush? valueBrush = null,
        System.Windows.Media.Brush? bgBrush = null,
        double fontSize = 10.5)
    {
        var row = new TableRow { Background = bgBrush ?? System.Windows.Media.Brushes.White };

        // Label cell
        var labelCell = new TableCell(new System.Windows.Documents.Paragraph(new Run(label))
        {
            TextAlignment = System.Windows.TextAlignment.Right,
            FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = labelBrush ?? TextMain,
            FontSize = fontSize,
            Margin = new System.Windows.Thickness(0)
        })
        {
            Padding = new System.Windows.Thickness(10, 5, 10, 5),
            BorderBrush = BorderLight,
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 1)
        };

        // Amount / value cell
        var valueCell = new TableCell(new System.Windows.Documents.Paragraph(new Run(value))
        {
            TextAlignment = System.Windows.TextAlignment.Left,
            FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = valueBrush ?? TextMain,
            FontSize = fontSize,
            Margin = new System.Windows.Thickness(0)
        })
        {
            Padding = new System.Windows.Thickness(10, 5, 10, 5),
            BorderBrush = BorderLight,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 1)
        };

        row.Cells.Add(labelCell);
        row.Cells.Add(valueCell);

        return row;
    }

    /// <summary>
    /// Builds the footer: an optional notes box, a signature block for the supplier and for the
    /// receiving shop, and a rule with the issuer text and print time.
    /// </summary>
    private static Block CreateA4FooterSection(PurchaseInvoiceDto invoice)
    {
        var section = new Section { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        var panel = new System.Windows.Controls.StackPanel();

        // The notes box appears only for non-blank notes. The note text wraps, so long notes grow
        // the box downward.
        if (!string.IsNullOrWhiteSpace(invoice.Notes))
        {
            var notesBorder = new System.Windows.Controls.Border
            {
                Background = RowAltBg,
                BorderBrush = BorderLight,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                CornerRadius = new System.Windows.CornerRadius(4),
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            var noteText = new System.Windows.Controls.StackPanel();
            noteText.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "ملاحظات الفاتورة:",
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 10,
                Foreground = TextMuted
            });
            noteText.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = invoice.Notes,
                FontSize = 10.5,
                Foreground = TextMain,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            notesBorder.Child = noteText;
            panel.Children.Add(notesBorder);
        }

        // Handshake / signature block
        var signatureGrid = new System.Windows.Controls.Grid
        {
            Margin = new System.Windows.Thickness(20, 10, 20, 12)
        };
        // Two equal star columns for signatures are separated by a fixed 80-wide middle column,
        // which stays empty.
        signatureGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // توقيع المورد
        signatureGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(80) }); // separator
        signatureGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // توقيع المستلم

        // Supplier signature block
        var supBox = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        supBox.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "توقيع المورّد / المندوب",
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 11,
            Foreground = BrandDark,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        supBox.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = invoice.SupplierName,
            FontSize = 9.5,
            Foreground = TextMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 2, 0, 25)
        });
        // The short rectangle is the line to sign on. The 25-unit bottom margin above it leaves
        // space for a handwritten signature.
        supBox.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = BorderDark, Width = 160 });
        System.Windows.Controls.Grid.SetColumn(supBox, 0);
        signatureGrid.Children.Add(supBox);

        // Receiver signature block
        var recBox = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        recBox.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "توقيع المستلم (المحل)",
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 11,
            Foreground = BrandDark,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        recBox.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "الختم والتوقيع المعتمد",
            FontSize = 9.5,
            Foreground = TextMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 2, 0, 25)
        });
        recBox.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = BorderDark, Width = 160 });
        // Column 2 is the last column; column 1 is the empty separator.
        System.Windows.Controls.Grid.SetColumn(recBox, 2);
        signatureGrid.Children.Add(recBox);

        panel.Children.Add(signatureGrid);

        // Bottom issuer / print time info
        panel.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = BorderLight, Margin = new System.Windows.Thickness(0, 8, 0, 4) });
        // The print time comes from the clock when the document is built, not from the invoice
        // date.
        var footText = new System.Windows.Controls.TextBlock
        {
            Text = $"تم إصدار الفاتورة بواسطة Nova Ledger  •  تاريخ الطباعة: {DateTime.Now:yyyy/MM/dd HH:mm}",
            FontSize = 9,
            Foreground = TextMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        panel.Children.Add(footText);

        section.Blocks.Add(new BlockUIContainer(panel));
        return section;
    }

    /// <summary>
    /// Creates a WPF UIElement structured for High-Fidelity Thermal 80mm Printer POS Receipt.
    /// </summary>
    public static System.Windows.FrameworkElement CreateThermalVisual(PurchaseInvoiceDto invoice, SystemSettingsDto? settings)
    {
        // The thermal receipt applies the same ShopExpense filter, so its totals match the A4
        // layout in that respect.
        invoice = WithoutShopExpenses(invoice);

        var isCashDeal = string.Equals(invoice.DealType, "Cash", StringComparison.OrdinalIgnoreCase);

        // Padding of 8 on each side leaves 269 units of content width inside the fixed 285-unit
        // width.
        var container = new System.Windows.Controls.Border
        {
            Width = 285, // 80mm at 96 DPI is approx 302px, minus margins = 285px
            Background = System.Windows.Media.Brushes.White,
            Padding = new System.Windows.Thickness(8),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        // Every receipt line is stacked vertically in this one panel, in the order added below.
        var stack = new System.Windows.Controls.StackPanel();

        // 1. Header Logo & Store Title
        if (!string.IsNullOrWhiteSpace(settings?.StoreLogoBase64))
        {
            // The logo is smaller than on A4 (42 vs 55). A decode failure likewise just omits the
            // logo.
            var logoImg = TryLoadBitmapImage(settings.StoreLogoBase64);
            if (logoImg != null)
            {
                stack.Children.Add(new System.Windows.Controls.Image
                {
                    Source = logoImg,
                    Height = 42,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 0, 4)
                });
            }
        }

        // This is the same blank-name fallback as the A4 header.
        var storeName = !string.IsNullOrWhiteSpace(settings?.StoreName) ? settings.StoreName : "مجوهرات الأفق";
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = storeName,
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.Black,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        // Only the phone number is printed here. The address and tax number that A4 shows are not
        // included on the receipt.
        if (!string.IsNullOrWhiteSpace(settings?.ContactPhone))
        {
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "هاتف: " + settings.ContactPhone,
                FontSize = 9.5,
                Foreground = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 1, 0, 2)
            });
        }

        stack.Children.Add(CreateDashedSeparator());

        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "فاتورة شراء بضاعة ذهب",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.Black
        });

        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = isCashDeal ? "[شراء نقدي]" : "[شراء على حساب الذهب]",
            FontSize = 10.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.Black,
            Margin = new System.Windows.Thickness(0, 1, 0, 2)
        });

        stack.Children.Add(CreateDashedSeparator());

        // 2. Meta info list
        stack.Children.Add(CreateThermalLine("رقم الفاتورة:", invoice.InvoiceNumber, isBold: true));
        // The date uses the same local-time, fixed-pattern formatting as the A4 header.
        stack.Children.Add(CreateThermalLine("التاريخ:", invoice.InvoiceDate.ToLocalTime().ToString("yyyy/MM/dd HH:mm")));
        stack.Children.Add(CreateThermalLine("المورد:", invoice.SupplierName, isBold: true));
        // The raw currency code is printed here, whereas A4 prints a translated label.
        stack.Children.Add(CreateThermalLine("العملة:", invoice.InvoiceCurrency));
        // A solid 1.5-thick rule marks the end of the metadata, unlike the dashed separators used
        // elsewhere.
        stack.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1.5, Fill = System.Windows.Media.Brushes.Black, Margin = new System.Windows.Thickness(0, 4, 0, 6) });

        // 3. Items block
        var itemsList = invoice.Items ?? new List<PurchaseInvoiceItemDto>();
        // These totals mirror the A4 items totals but keep no pieces counter, since the receipt
        // prints no pieces total.
        decimal thTotalWt = 0;
        decimal thTotalPure = 0;
        decimal thTotalLaborUSD = 0;
        decimal thTotalLaborIQD = 0;
        decimal thTotalAmount = 0;

        // When there are no items, one line shows invoice-level weight and amount, and the totals
        // fall back as on A4. Labor and amount stay zero.
        if (itemsList.Count == 0)
        {
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"إجمالي الفاتورة: {invoice.TotalWeight:N3} غرام | {invoice.TotalAmount:N2} {invoice.InvoiceCurrency}",
                FontSize = 10,
                Foreground = System.Windows.Media.Brushes.Black,
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            });
            thTotalWt = invoice.TotalWeight;
            thTotalPure = invoice.TotalPureWeight > 0 ? invoice.TotalPureWeight : invoice.TotalWeight * 0.875m;
        }
        else
        {
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "تفاصيل الأصناف المشتراة:",
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });

            // Each item is printed as its own bordered box of label/value lines, not as a table
            // row.
            for (int idx = 0; idx < itemsList.Count; idx++)
            {
                var it = itemsList[idx];
                thTotalWt += it.Weight;
                var pureWeight = it.PureWeight;
                thTotalPure += pureWeight;

                // The same currency bucketing as A4 applies: exactly "USD" goes to dollars, and
                // everything else to dinars.
                if (it.LaborCurrency == "USD") thTotalLaborUSD += it.EffectiveLabor;
                else thTotalLaborIQD += it.EffectiveLabor;
                if (isCashDeal)
                    thTotalAmount += it.Amount;

                var itemContainer = new System.Windows.Controls.Border
                {
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new System.Windows.Thickness(0.8),
                    Padding = new System.Windows.Thickness(6, 4, 6, 4),
                    Margin = new System.Windows.Thickness(0, 0, 0, 5),
                    CornerRadius = new System.Windows.CornerRadius(2)
                };

                var itemStack = new System.Windows.Controls.StackPanel();
                itemStack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"#{idx + 1} - {it.ItemType}",
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.Black
                });
                // PieceCount is printed as stored, so an item with a count of zero shows 0 here
                // while A4 shows 1.
                itemStack.Children.Add(CreateThermalLine("العيار:", $"{it.Karat}K  |  القطع: {it.PieceCount}"));
                itemStack.Children.Add(CreateThermalLine("الوزن القائم:", $"{it.Weight:N3} غ", isBold: true));
                itemStack.Children.Add(CreateThermalLine("الصافي (24K):", $"{pureWeight:N3} غ"));
                // Unlike A4, any positive weight gives a per-gram rate even when labor is zero.
                // The lump label appears only at zero weight. For example, 30.00 labor on 6 g
                // gives 5.00 per gram.
                var laborPerUnit = it.IsPerPieceLabor ? $"{it.PieceLaborCost:N2} {it.LaborCurrency}/قطعة" : (it.Weight > 0 ? $"{it.EffectiveLabor / it.Weight:N2} {it.LaborCurrency}/غ" : "مقطوعة");
                itemStack.Children.Add(CreateThermalLine("الأجرة:", $"{laborPerUnit}  (المجموع: {it.EffectiveLabor:N2} {it.LaborCurrency})"));
                if (isCashDeal)
                    itemStack.Children.Add(CreateThermalLine("قيمة الذهب:", $"{it.Amount:N2} {invoice.InvoiceCurrency}", isBold: true));

                itemContainer.Child = itemStack;
                stack.Children.Add(itemContainer);
            }
        }

        // 4. Overall summarized weights / totals
        var totalsBorder = new System.Windows.Controls.Border
        {
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new System.Windows.Thickness(1.5),
            Padding = new System.Windows.Thickness(6, 4, 6, 4),
            Margin = new System.Windows.Thickness(0, 2, 0, 6)
        };
        var totalsStack = new System.Windows.Controls.StackPanel();
        // The gross and pure totals are always printed. The labor total is printed only if some
        // labor exists, and the gold value only for cash deals.
        totalsStack.Children.Add(CreateThermalLine("مجموع الوزن القائم:", $"{thTotalWt:N3} غرام", isBold: true));
        totalsStack.Children.Add(CreateThermalLine("مجموع الصافي (24K):", $"{thTotalPure:N3} غرام", isBold: true));

        // When both labor totals are zero, the string stays empty and the labor line is skipped.
        var thTotalLaborStr = "";
        if (thTotalLaborUSD > 0 && thTotalLaborIQD > 0)
            thTotalLaborStr = $"{thTotalLaborUSD:N2} $ + {thTotalLaborIQD:N0} د.ع";
        else if (thTotalLaborUSD > 0) thTotalLaborStr = $"{thTotalLaborUSD:N2} $";
        else if (thTotalLaborIQD > 0) thTotalLaborStr = $"{thTotalLaborIQD:N0} د.ع";

        if (!string.IsNullOrEmpty(thTotalLaborStr))
        {
            totalsStack.Children.Add(CreateThermalLine("مجموع الأجور:", thTotalLaborStr, isBold: true));
        }

        if (isCashDeal)
            totalsStack.Children.Add(CreateThermalLine("مجموع قيمة الذهب:", $"{thTotalAmount:N2} {invoice.InvoiceCurrency}", isBold: true));

        totalsBorder.Child = totalsStack;
        stack.Children.Add(totalsBorder);

        // 5. Additional expenses
        if (invoice.Expenses != null && invoice.Expenses.Any(e => e.Amount > 0))
        {
            // Only positive expenses are listed here, while A4's table also lists zero amounts.
            stack.Children.Add(CreateDashedSeparator());

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "المصاريف الملحقة:",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold
            });

            foreach (var exp in invoice.Expenses.Where(e => e.Amount > 0))
            {
                stack.Children.Add(CreateThermalLine($"• {exp.ExpenseType}:", $"{exp.Amount:N2} {exp.Currency} ({ExpensePaymentText(exp.PaymentMethod)})"));
            }
        }

        // 6. High-Fidelity Summit
        var primaryItem = (invoice.Items ?? new List<PurchaseInvoiceItemDto>()).OrderByDescending(i => i.Weight).FirstOrDefault();
        // With a null item list or no items, primaryItem is null. The lifted comparison is then
        // false, and the base karat stays 21.
        int baseKarat = primaryItem?.Karat > 0 ? primaryItem.Karat : 21;
        decimal purityDecimal = GoldHelper.TryGetPurity(baseKarat, out var pVal) ? pVal : 875m;

        // This is the same gold-value fallback chain as the A4 summary.
        var totalGoldVal = invoice.TotalGoldValue > 0 ? invoice.TotalGoldValue : (isCashDeal ? invoice.TotalAmount : (invoice.Items != null ? invoice.Items.Sum(i => i.Amount) : 0m));

        // These expense sums repeat the A4 logic: all expenses count toward the displayed totals,
        // and only "Cash" ones count toward cash out.
        decimal expIQD = 0, expUSD = 0;
        decimal expCashIQD = 0, expCashUSD = 0;
        if (invoice.Expenses != null)
        {
            foreach (var exp in invoice.Expenses)
            {
                if (exp.Currency == "USD")
                {
                    expUSD += exp.Amount;
                    if (exp.PaymentMethod == "Cash") expCashUSD += exp.Amount;
                }
                else
                {
                    expIQD += exp.Amount;
                    if (exp.PaymentMethod == "Cash") expCashIQD += exp.Amount;
                }
            }
        }

        // Labor here comes from the item sums gathered above, not from invoice.TotalLaborUSD/IQD
        // as in the A4 summary. The two layouts can print different labor figures when those
        // sources disagree.
        bool hasMergedExp = invoice.MergedExpensesIQD > 0 || invoice.MergedExpensesUSD > 0;
        decimal combinedTotalLaborIQD = thTotalLaborIQD + invoice.MergedExpensesIQD;
        decimal combinedTotalLaborUSD = thTotalLaborUSD + invoice.MergedExpensesUSD;

        // As on A4, a null paid figure means fully paid, so nothing remains.
        decimal laborPaidIQD = invoice.LaborPaidIQD ?? combinedTotalLaborIQD;
        decimal laborPaidUSD = invoice.LaborPaidUSD ?? combinedTotalLaborUSD;

        // Remaining labor is clamped at zero, and settlement zeroes it regardless of the paid
        // figures.
        decimal remainingLaborIQD = Math.Max(0, combinedTotalLaborIQD - laborPaidIQD);
        decimal remainingLaborUSD = Math.Max(0, combinedTotalLaborUSD - laborPaidUSD);

        if (invoice.IsAmountSettled)
        {
            remainingLaborIQD = 0m;
            remainingLaborUSD = 0m;
        }

        // The cash-out sum is the same as on A4: direct payment plus labor paid plus cash
        // expenses, kept per currency.
        var cashOutIQD = invoice.PaidAmountIQD + laborPaidIQD + expCashIQD;
        var cashOutUSD = invoice.PaidAmountUSD + laborPaidUSD + expCashUSD;

        stack.Children.Add(CreateDashedSeparator());

        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "❖  الملخص المالي  ❖",
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 2, 0, 4)
        });

        // Weight or Value recap
        if (!isCashDeal)
        {
            // The gross figure comes from invoice.TotalWeight, while the pure figure is the
            // item-derived total.
            stack.Children.Add(CreateThermalLine("وزن الذهب المستحق:", $"{invoice.TotalWeight:N3} غ قائم | {thTotalPure:N3} غ (24K)"));
        }
        else
        {
            var goldValStr = invoice.InvoiceCurrency == "USD" ? $"{totalGoldVal:N2} $" : $"{totalGoldVal:N0} د.ع";
            stack.Children.Add(CreateThermalLine("قيمة الذهب المشترى:", goldValStr));
            // The offset line is shown only for a positive, non-null offset. The amount due is
            // formatted by invoice currency.
            if (invoice.GoldOffsetPure is > 0m)
                stack.Children.Add(CreateThermalLine("مقاصة من ذمة المورد:", $"{invoice.GoldOffsetPure:N3} غ خالص | المطلوب ثمنه {(invoice.InvoiceCurrency == "USD" ? $"{invoice.GoldValueDue:N2} $" : $"{invoice.GoldValueDue:N0} د.ع")}"));
        }

        // Labor recap (Paid + Remaining)
        var thLaborValText = (combinedTotalLaborUSD > 0 && combinedTotalLaborIQD > 0)
            ? $"{combinedTotalLaborUSD:N2} $ | {combinedTotalLaborIQD:N0} د.ع"
            : (combinedTotalLaborUSD > 0 ? $"{combinedTotalLaborUSD:N2} $" : $"{combinedTotalLaborIQD:N0} د.ع");

        // When both combined totals are zero, the labor text falls through to a zero dinar value.
        // The tag switches wording when merged expenses are included.
        var thLabelTag = hasMergedExp ? "الأجور والمصاريف" : "الأجور";

        // When labor remains unpaid, the receipt prints three lines: total, paid and remaining.
        // Otherwise it prints one total line labeled as on A4.
        if (remainingLaborIQD > 0 || remainingLaborUSD > 0)
        {
            stack.Children.Add(CreateThermalLine(hasMergedExp ? "مجموع الأجور والمصاريف:" : "إجمالي أجور الصياغة:", thLaborValText));

            // Unlike the total line, the paid and remaining lines print both currencies even when
            // one of them is zero.
            stack.Children.Add(CreateThermalLine(
                $"المدفوع من {thLabelTag}:",
                $"{laborPaidUSD:N2} $ | {laborPaidIQD:N0} د.ع"));
            stack.Children.Add(CreateThermalLine(
                $"المتبقي من {thLabelTag}:",
                $"{remainingLaborUSD:N2} $ | {remainingLaborIQD:N0} د.ع",
                isBold: true));
        }
        else
        {
            stack.Children.Add(CreateThermalLine(
                invoice.IsAmountSettled ? "إجمالي أجور الصياغة:" : (hasMergedExp ? "مجموع الأجور والمصاريف المدفوع:" : "إجمالي أجور الصياغة المدفوعة:"),
                thLaborValText));
        }

        // Expenses recap
        var thExpValText = (expUSD > 0 && expIQD > 0)
            ? $"{expUSD:N2} $ | {expIQD:N0} د.ع"
            : (expUSD > 0 ? $"{expUSD:N2} $" : (expIQD > 0 ? $"{expIQD:N0} د.ع" : "-"));

        if (expUSD > 0 || expIQD > 0)
        {
            // When merged expenses exist, the label marks expenses as part of the labor total
            // above.
            stack.Children.Add(CreateThermalLine(hasMergedExp ? "منها مصاريف إضافية:" : "المصاريف الإضافية:", thExpValText));
        }

        // Paid amounts
        var paidGoldDisplayValue = invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold;
        var paidText = "";
        // The gold part appears only when the current paid gold is positive, but the figure
        // printed prefers the purchase-time amount.
        if (invoice.PaidAmountGold > 0)
            paidText = $"{paidGoldDisplayValue:N3} غ ({invoice.PaidGoldKarat}K)";

        var paidCashText = "";
        if (invoice.PaidAmountUSD > 0 && invoice.PaidAmountIQD > 0)
            paidCashText = $"{invoice.PaidAmountUSD:N2} $ | {invoice.PaidAmountIQD:N0} د.ع";
        else if (invoice.PaidAmountUSD > 0) paidCashText = $"{invoice.PaidAmountUSD:N2} $";
        else if (invoice.PaidAmountIQD > 0) paidCashText = $"{invoice.PaidAmountIQD:N0} د.ع";

        if (!string.IsNullOrEmpty(paidCashText))
        {
            // The receipt joins parts with a single-spaced bar, tighter than A4's double-spaced
            // one.
            paidText = string.IsNullOrEmpty(paidText) ? paidCashText : paidText + " | " + paidCashText;
        }

        // When nothing was paid, the line shows a zero dinar value.
        if (string.IsNullOrEmpty(paidText)) paidText = "0 د.ع";
        stack.Children.Add(CreateThermalLine("المبلغ المدفوع للمورد:", paidText));

        // FISCAL OUTFLOW
        stack.Children.Add(CreateDashedSeparator());
        // When both currencies are zero, the dinar branch prints a zero dinar value.
        var cashOutText = (cashOutUSD > 0 && cashOutIQD > 0)
            ? $"{cashOutUSD:N2} $ | {cashOutIQD:N0} د.ع"
            : (cashOutUSD > 0 ? $"{cashOutUSD:N2} $" : $"{cashOutIQD:N0} د.ع");

        stack.Children.Add(CreateThermalLine(
            "إجمالي النقد الخارج من الصندوق:",
            cashOutText,
            isBold: true));

        // This is the inverse of the cash-deal test, so every non-cash deal takes the gold-debt
        // branch.
        var isOnInstallment = !string.Equals(invoice.DealType, "Cash", StringComparison.OrdinalIgnoreCase);
        if (isOnInstallment)
        {
            // Recompute gold debt using full purchase-time gold settlement
            var thPaidGoldPure = invoice.PaidAmountGold > 0
                ? GoldHelper.To24kEquivalent(invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold,
                    Math.Round(GoldHelper.GetPurity(invoice.PaidGoldKarat), 3))
                : 0m;
            // Pure gold owed is the item pure total minus the paid gold in pure terms, clamped at
            // zero. For example, 13.125 g minus 5.000 g leaves 8.125 g.
            var thGoldDebtPure = Math.Max(0m, thTotalPure - thPaidGoldPure);
            // The pure debt is restated in the base karat. For example, 8.125 × 1000 / 875 = 9.286
            // g at 21K. A zero purity divides by 0.875 instead of by zero.
            var thGoldDebtOrig = purityDecimal > 0m ? (thGoldDebtPure * 1000m) / purityDecimal : thGoldDebtPure / 0.875m;

            stack.Children.Add(CreateThermalLine(
                "المتبقي للمورد (ذهب) عند تسجيل الفاتورة:",
                $"{thGoldDebtPure:N3} غ (24K) | {thGoldDebtOrig:N3} غ ({baseKarat}K)",
                isBold: true));

            // The money debt line is added only when either figure is nonzero. Negative values
            // also count as nonzero.
            if (invoice.SupplierRemainingDebtIQD != 0 || invoice.SupplierRemainingDebtUSD != 0)
            {
                var moneyRemStr = (invoice.SupplierRemainingDebtUSD != 0 && invoice.SupplierRemainingDebtIQD != 0)
                    ? $"{invoice.SupplierRemainingDebtUSD:N2} $ | {invoice.SupplierRemainingDebtIQD:N0} د.ع"
                    : (invoice.SupplierRemainingDebtUSD != 0 ? $"{invoice.SupplierRemainingDebtUSD:N2} $" : $"{invoice.SupplierRemainingDebtIQD:N0} د.ع");
                stack.Children.Add(CreateThermalLine(
                    "المتبقي للمورد (نقد):",
                    moneyRemStr,
                    isBold: true));
            }
        }
        else
        {
            // Cash deals always print the money line, showing a zero dinar value when both debts
            // are zero.
            var moneyDueStr = (invoice.SupplierRemainingDebtUSD != 0 && invoice.SupplierRemainingDebtIQD != 0)
                ? $"{invoice.SupplierRemainingDebtUSD:N2} $ | {invoice.SupplierRemainingDebtIQD:N0} د.ع"
                : (invoice.SupplierRemainingDebtUSD != 0 ? $"{invoice.SupplierRemainingDebtUSD:N2} $" : $"{invoice.SupplierRemainingDebtIQD:N0} د.ع");
            stack.Children.Add(CreateThermalLine(
                "المتبقي للمورد:",
                moneyDueStr,
                isBold: true));
        }

        stack.Children.Add(CreateDashedSeparator());

        // Notes are printed inline after a label and wrap to the receipt width.
        if (!string.IsNullOrWhiteSpace(invoice.Notes))
        {
            stack.Children.Add(CreateDashedSeparator());
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "ملاحظات: " + invoice.Notes,
                FontSize = 9,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
        }

        stack.Children.Add(CreateDashedSeparator());

        // Signatures row
        var signGrid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
        // Two equal columns split the receipt width between the supplier and the shop signatures.
        signGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        signGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var supplierSignature = new System.Windows.Controls.StackPanel();
        supplierSignature.Children.Add(new System.Windows.Controls.TextBlock { Text = "توقيع المورد", FontSize = 9, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        supplierSignature.Children.Add(new System.Windows.Controls.TextBlock { Text = invoice.SupplierName, FontSize = 8, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray });
        System.Windows.Controls.Grid.SetColumn(supplierSignature, 0);
        signGrid.Children.Add(supplierSignature);

        var receiverSignature = new System.Windows.Controls.StackPanel();
        receiverSignature.Children.Add(new System.Windows.Controls.TextBlock { Text = "توقيع المستلم", FontSize = 9, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        receiverSignature.Children.Add(new System.Windows.Controls.TextBlock { Text = "ختم المحل", FontSize = 8, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray });
        System.Windows.Controls.Grid.SetColumn(receiverSignature, 1);
        signGrid.Children.Add(receiverSignature);

        stack.Children.Add(signGrid);

        stack.Children.Add(CreateDashedSeparator());
        // The timestamp is taken when the receipt is built, as on the A4 footer.
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Nova Ledger • {DateTime.Now:yyyy/MM/dd HH:mm}",
            FontSize = 8.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new System.Windows.Thickness(0, 2, 0, 2)
        });

        // The returned element is not measured or arranged here. Its layout happens when it is
        // printed or hosted.
        container.Child = stack;
        return container;
    }

    /// <summary>
    /// Builds one receipt line as a two-column grid with the label on one side and the value on the
    /// other. The 1 : 1.3 star split of the 269-unit content width gives about 117 units for the
    /// label and 152 for the value.
    /// </summary>
    private static System.Windows.Controls.Grid CreateThermalLine(string label, string value, bool isBold = false)
    {
        var gridLine = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        gridLine.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gridLine.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });

        var labelTxt = new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontSize = 9.5,
            FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.Black
        };
        System.Windows.Controls.Grid.SetColumn(labelTxt, 0);

        var valueTxt = new System.Windows.Controls.TextBlock
        {
            Text = value,
            FontSize = 9.5,
            FontWeight = isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.Black,
            TextAlignment = System.Windows.TextAlignment.Left
        };
        // The value is left-aligned in its column, which under the receipt's right-to-left flow
        // places it at the far edge from the label.
        System.Windows.Controls.Grid.SetColumn(valueTxt, 1);

        gridLine.Children.Add(labelTxt);
        gridLine.Children.Add(valueTxt);
        return gridLine;
    }

    /// <summary>
    /// A one-unit-high rectangle with a dash array of 3 and 2 gives 3-unit dashes separated by
    /// 2-unit gaps at the default stroke thickness.
    /// </summary>
    private static System.Windows.UIElement CreateDashedSeparator()
    {
        return new System.Windows.Shapes.Rectangle
        {
            Height = 1,
            Stroke = System.Windows.Media.Brushes.Black,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
            Margin = new System.Windows.Thickness(0, 4, 0, 4)
        };
    }

    /// <summary>
    /// Decodes a base64 image for the logo. It returns null instead of throwing, so callers just
    /// skip the logo on bad data.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? TryLoadBitmapImage(string base64)
    {
        try
        {
            // Convert.FromBase64String throws FormatException on malformed input. That exception
            // lands in the catch below.
            var bytes = Convert.FromBase64String(base64);
            using var ms = new MemoryStream(bytes);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad makes EndInit read the whole stream immediately. The MemoryStream can then be
            // disposed by the using declaration without breaking the image.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            // Freezing makes the bitmap read-only, which lets it be used from threads other than
            // the one that created it.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any failure, such as bad base64 or undecodable image bytes, gives null.
            return null;
        }
    }
}
