using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales.Queries;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Prints the program's invoices, receipts and reports. Purchase invoices go through
/// <see cref="ISupplierPrintService"/>, sale invoices through the invoice template and
/// <see cref="InvoiceTemplateRenderer"/>; every other print is a flow document headed with the
/// store's logo, name and contacts, laid out on the paper chosen in the print dialog.
/// </summary>
public class PrintService : IPrintService
{
    private readonly ISupplierPrintService _supplierPrintService;
    private readonly IUserSession _userSession;

    public PrintService(ISupplierPrintService supplierPrintService, IUserSession userSession)
    {
        _supplierPrintService = supplierPrintService;
        _userSession = userSession;
    }

    public void PrintPurchaseInvoice(PurchaseInvoiceDto invoice, SystemSettingsDto? settings = null, bool showPreview = true)
        => _supplierPrintService.PrintPurchaseInvoice(invoice, settings, showPreview);

    public void PrintPurchaseInvoice(string invoiceNumber, string supplierName, DateTime date, decimal totalWeight, decimal totalAmount,
        decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64 = "")
        => _supplierPrintService.PrintPurchaseInvoice(invoiceNumber, supplierName, date, totalWeight, totalAmount,
            paidIQD, paidUSD, paidGold, storeName, phone, currency, storeLogoBase64);

    /// <summary>
    /// With the free design on, the saved layout prints (with its background picture when asked);
    /// otherwise the programmed default layout prints and the designer's positions are ignored.
    /// Amounts are divided by exchangeRate into the currency of currencySymbol.
    /// </summary>
    public void PrintInvoice(Invoice invoice, IEnumerable<CartItemViewModel> items, string storeName, string storeAddress, string phone,
        string vatNumber, string invoiceNote = "", string currencySymbol = "د.ع", decimal exchangeRate = 1m, string storeLogoBase64 = "")
    {
        // This is loaded even in the default case, only to read UseFreeDesign.
        var template = InvoiceTemplateStore.Load();
        if (!template.UseFreeDesign)
        {
            // A fresh template with its defaults filled stands in for the saved one.
            template = new InvoiceTemplate();
            template.EnsureDefaults();
        }

        var data = new InvoicePrintData
        {
            InvoiceNumber = invoice.InvoiceNumber,
            Date = invoice.InvoiceDate.ToLocalTime().ToString("yyyy/MM/dd"),
            CustomerName = invoice.CustomerName,
            Total = invoice.GrandTotal / exchangeRate,
            Remaining = invoice.OutstandingAmount / exchangeRate,
            CurrencySymbol = currencySymbol,
            StoreName = storeName,
            InvoiceNote = invoiceNote,
            CashierName = _userSession.Username ?? string.Empty,
            PrintTime = InvoicePrintData.FormatPrintTime(DateTime.Now),
            Phone = phone,
            Address = storeAddress,
            LogoBase64 = storeLogoBase64 ?? string.Empty,
            Rows = items.Select(x => new InvoicePrintRow(
                string.IsNullOrWhiteSpace(x.ProductName) ? x.ItemType : x.ProductName,
                x.Weight.ToString("N3"), $"{x.Karat}K", (x.Total / exchangeRate).ToString("N0"), x.Weight)).ToList(),
        };

        // The background setting comes from whichever template is printing, saved or default.
        InvoiceTemplateRenderer.Print(template, data, template.PrintBackground, "Invoice_" + invoice.InvoiceNumber);
    }

    /// <summary>
    /// The item values are in dinars and are divided by exchangeRate; the totals, discount and
    /// netBalance come already in the receipt's currency. A positive netBalance is owed to the
    /// customer, a negative one by the customer.
    /// </summary>
    public void PrintTradeInReceipt(string receiptId, string customerName, string customerPhone, IEnumerable<ScrapItemViewModel> scrapItems,
        IEnumerable<CartItemViewModel> purchaseItems, decimal totalScrap, decimal totalPurchases, decimal discount, decimal netBalance,
        string storeName, string storeAddress, string phone, string vatNumber, string receiptNote = "", string currencySymbol = "د.ع",
        decimal exchangeRate = 1m, string storeLogoBase64 = "")
    {
        // Dinar receipts print whole amounts; converted ones print two decimals. For example,
        // 150,000 at 1500 prints 100.00.
        string format = exchangeRate == 1m ? "N0" : "N2";
        string Money(decimal value) => $"{value.ToString(format)} {currencySymbol}";

        // The tables print in call order. An empty scrap or purchase list drops that table
        // together with its caption.
        PrintDocument("TradeIn_" + receiptId, "سند استبدال ذهب", storeName, storeAddress, phone, vatNumber, storeLogoBase64, receiptNote, doc =>
        {
            AddTable(doc, null, null, Fields(
                ("رقم السند", receiptId),
                ("التاريخ", DateTime.Now.ToString("yyyy/MM/dd HH:mm")),
                ("الزبون", customerName),
                ("الهاتف", customerPhone)));
            AddTable(doc, "الذهب المستلم (كسر)", new[] { "العيار", "الوزن (غ)", "سعر الغرام", "القيمة" },
                scrapItems.Select(x => new[] { x.Karat.ToString(), x.Weight.ToString("N3"),
                    Money(x.PricePerGram / exchangeRate), Money(x.TotalValue / exchangeRate) }));
            AddTable(doc, "القطع المباعة", new[] { "الوصف", "العيار", "الوزن (غ)", "السعر" },
                purchaseItems.Select(x => new[] { string.IsNullOrWhiteSpace(x.ProductName) ? x.ItemType : x.ProductName,
                    x.Karat.ToString(), x.Weight.ToString("N3"), Money(x.Total / exchangeRate) }));
            AddTable(doc, null, null, Fields(
                ("إجمالي الكسر", Money(totalScrap)),
                ("إجمالي المشتريات", Money(totalPurchases)),
                ("الخصم", discount > 0 ? Money(discount) : string.Empty),
                (netBalance > 0 ? "المطلوب دفعه للعميل" : netBalance < 0 ? "المبلغ المطلوب من العميل" : "التبديل متعادل",
                    Money(Math.Abs(netBalance)))));
        });
    }

    public void PrintTradeInInvoicesReport(IEnumerable<TradeInReceiptDto> invoices, DateTime? startDate, DateTime? endDate,
        decimal totalScrapWeight, decimal totalScrapValue, string storeName, string phone, string storeAddress = "",
        string storeLogoBase64 = "", decimal totalAmountPaid = 0m)
    {
        PrintDocument("TradeInReport", "تقرير فواتير الاستبدال", storeName, storeAddress, phone, string.Empty, storeLogoBase64, string.Empty, doc =>
        {
            AddTable(doc, null, null, Fields(("الفترة", Period(startDate, endDate))));
            // An empty receipt list drops the whole table, header included.
            AddTable(doc, null, new[] { "رقم السند", "التاريخ", "الزبون", "الكاشير", "وزن الكسر (غ)", "قيمة الكسر", "المبيعات", "الصافي", "المدفوع" },
                invoices.Select(x => new[] { x.ReceiptNumber, x.TransactionDate.ToString("yyyy/MM/dd HH:mm"), x.CustomerName, x.CashierName,
                    x.PurchasedScrapWeight?.ToString("N3") ?? string.Empty, x.TotalScrapValue.ToString("N0"), x.TotalPurchaseValue.ToString("N0"),
                    x.NetSettlement.ToString("N0"), x.AmountPaid.ToString("N0") }));
            // These totals are labelled in dinars whatever currency the receipts used.
            AddTable(doc, null, null, Fields(
                ("إجمالي وزن الكسر", $"{totalScrapWeight:N3} غ"),
                ("إجمالي قيمة الكسر", $"{totalScrapValue:N0} د.ع"),
                ("إجمالي المدفوع", $"{totalAmountPaid:N0} د.ع")));
        });
    }

    public void PrintRepairIntakeReceipt(JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber,
        string receiptNote = "", string storeLogoBase64 = "")
        => PrintRepairReceipt(order, "وصل استلام قطعة للتصليح", order.CreatedAt.ToLocalTime(), storeName, storeAddress, phone, vatNumber, receiptNote, storeLogoBase64);

    public void PrintRepairDeliveryReceipt(JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber,
        string receiptNote = "", string storeLogoBase64 = "")
        => PrintRepairReceipt(order, "وصل تسليم قطعة مصلّحة", DateTime.Now, storeName, storeAddress, phone, vatNumber, receiptNote, storeLogoBase64);

    private static void PrintRepairReceipt(JewelryRepairOrder order, string title, DateTime date, string storeName, string storeAddress,
        string phone, string vatNumber, string receiptNote, string storeLogoBase64)
    {
        PrintDocument("Repair_" + order.OrderNumber, title, storeName, storeAddress, phone, vatNumber, storeLogoBase64, receiptNote, doc =>
            AddTable(doc, null, null, Fields(
                ("رقم الطلب", order.OrderNumber),
                ("التاريخ", date.ToString("yyyy/MM/dd HH:mm")),
                ("الزبون", order.CustomerName),
                ("الهاتف", order.PhoneNumber),
                ("نوع القطعة", order.ItemType),
                ("وصف العطل", order.ProblemDescription),
                ("الوزن", order.Weight > 0 ? $"{order.Weight:N3} غ — عيار {order.Karat}" : string.Empty),
                ("الكلفة المتوقعة", $"{order.ExpectedCost:N0} د.ع"),
                ("المدفوع", $"{order.AmountPaid:N0} د.ع"),
                ("المتبقي", $"{Math.Max(0m, order.ExpectedCost - order.AmountPaid):N0} د.ع"),
                ("موعد التسليم", order.ExpectedDeliveryDate.ToString("yyyy/MM/dd")))));
    }

    /// <summary>
    /// The rows print as given, with their own running balances; the closing balance is the last
    /// row's dinar balance.
    /// </summary>
    public void PrintCustomerStatement(CustomerLedger customer, IEnumerable<GeneralLedgerLineDto> transactions, string storeName,
        string storeAddress, string phone, string vatNumber, string currencySymbol = "د.ع", string receiptNote = "", string storeLogoBase64 = "")
    {
        // The lines are materialized once, because they are read twice: for the rows and for the
        // closing balance.
        var lines = transactions.ToList();
        // The customer name goes into the job name as it is.
        PrintDocument("Statement_" + customer.CustomerName, "كشف حساب زبون", storeName, storeAddress, phone, vatNumber, storeLogoBase64, receiptNote, doc =>
        {
            AddTable(doc, null, null, Fields(
                ("الزبون", customer.CustomerName),
                ("الهاتف", customer.PhoneNumber),
                ("العنوان", customer.Address ?? string.Empty),
                ("تاريخ الطباعة", DateTime.Now.ToString("yyyy/MM/dd HH:mm"))));
            AddTable(doc, null, new[] { "التاريخ", "رقم القيد", "البيان", "مدين", "دائن", "الرصيد", "دولار", "ذهب" },
                lines.Select(x => new[] { x.EntryDate.ToString("yyyy/MM/dd"), x.EntryNumber, x.Description, x.DebitIQD.ToString("N0"),
                    x.CreditIQD.ToString("N0"), x.RunningBalanceIQD.ToString("N0"), x.DisplayUsd, x.DisplayGold }));
            // A statement with no lines prints no closing balance.
            if (lines.Count > 0)
                AddTable(doc, null, null, Fields(("الرصيد النهائي", $"{lines[^1].RunningBalanceIQD:N0} {currencySymbol}")));
        });
    }

    public void PrintExpenseReport(IEnumerable<ExpenseDto> expenses, decimal totalExpenses, DateTime startDate, DateTime endDate,
        string storeName, string storeAddress, string phone, string storeLogoBase64 = "")
    {
        PrintDocument("ExpenseReport", "كشف المصروفات", storeName, storeAddress, phone, string.Empty, storeLogoBase64, string.Empty, doc =>
        {
            AddTable(doc, null, null, Fields(("الفترة", Period(startDate, endDate))));
            AddTable(doc, null, new[] { "التاريخ", "القسم", "المبلغ (د.ع)", "المبلغ الأصلي", "الملاحظات", "بواسطة" },
                expenses.Select(x => new[] { x.ExpenseDate.ToString("yyyy/MM/dd"), x.Category, x.Amount.ToString("N0"),
                    x.Currency == "IQD" ? string.Empty : $"{x.OriginalAmount:N2} {x.Currency}", x.Notes ?? string.Empty, x.CreatedBy }));
            AddTable(doc, null, null, Fields(("إجمالي المصروفات", $"{totalExpenses:N0} د.ع")));
        });
    }

    public void PrintExpenseVoucher(string voucherNumber, DateTime voucherDate, string category, decimal amount, string currency,
        string? notes, string cashierName, string storeName, string storeAddress, string phone, string storeLogoBase64 = "")
    {
        PrintDocument("Expense_" + voucherNumber, "سند صرف", storeName, storeAddress, phone, string.Empty, storeLogoBase64, string.Empty, doc =>
            AddTable(doc, null, null, Fields(
                ("رقم السند", voucherNumber),
                ("التاريخ", voucherDate.ToString("yyyy/MM/dd")),
                ("القسم", category),
                ("المبلغ", currency == "USD" ? $"{amount:N2} $" : $"{amount:N0} د.ع"),
                ("الملاحظات", notes ?? string.Empty),
                ("بواسطة", cashierName))));
    }

    public void PrintSummaryOfAssets(SummaryOfAssetsDto summary, DateTime asOfDate, string storeName, string storeAddress, string phone,
        string vatNumber, string storeLogoBase64 = "")
    {
        PrintDocument("SummaryOfAssets", "ملخص الأصول", storeName, storeAddress, phone, vatNumber, storeLogoBase64, string.Empty, doc =>
        {
            AddTable(doc, null, null, Fields(("بتاريخ", asOfDate.ToString("yyyy/MM/dd"))));
            // Formatted numbers are never blank, so every row of these sections always prints,
            // zeros included.
            AddTable(doc, "الصندوق", null, Fields(
                ("دينار", summary.CashIQD.ToString("N0")), ("دولار", summary.CashUSD.ToString("N2")), ("يورو", summary.CashEUR.ToString("N2")),
                ("ذهب (غ)", summary.CashGold.ToString("N3")), ("ذهب بعيار 24 (غ)", summary.CashGold24K.ToString("N3"))));
            AddTable(doc, "ديون لنا", null, Fields(
                ("دينار", summary.ReceivablesIQD.ToString("N0")), ("دولار", summary.ReceivablesUSD.ToString("N2")), ("يورو", summary.ReceivablesEUR.ToString("N2")),
                ("ذهب بعيار 24 (غ)", summary.ReceivablesGold24K.ToString("N3")), ("عدد الحسابات", summary.ReceivablesCount.ToString("N0"))));
            AddTable(doc, "ديون علينا", null, Fields(
                ("دينار", summary.PayablesIQD.ToString("N0")), ("دولار", summary.PayablesUSD.ToString("N2")), ("يورو", summary.PayablesEUR.ToString("N2")),
                ("ذهب بعيار 24 (غ)", summary.PayablesGold24K.ToString("N3")), ("عدد الحسابات", summary.PayablesCount.ToString("N0"))));
            AddTable(doc, "المخزون", null, Fields(
                ("الوزن القائم (غ)", summary.PhysicalGoldGrossWeight.ToString("N3")), ("ما يعادل عيار 21 (غ)", summary.PhysicalGold21KEquivalent.ToString("N3")),
                ("عدد القطع", summary.PhysicalItemCount.ToString("N0")), ("الكسر (غ)", summary.ScrapGoldWeight.ToString("N3")),
                ("أجور الصياغة (د.ع)", summary.TotalLaborCostIQD.ToString("N0")), ("أجور الصياغة ($)", summary.TotalLaborCostUSD.ToString("N2"))));
            AddTable(doc, "أماكن الذهب", null, Fields(
                ("جديد في المخزن (غ)", summary.StoreNew.Weight.ToString("N3")), ("جديد في المخزن بعيار 21 (غ)", summary.StoreNew.Gold21K.ToString("N3")),
                ("جديد في المخزن (قطع)", summary.StoreNew.Pieces.ToString("N0")),
                ("جديد في الصندوق (غ)", summary.BoxNew.Weight.ToString("N3")), ("جديد في الصندوق بعيار 21 (غ)", summary.BoxNew.Gold21K.ToString("N3")),
                ("إجمالي الجديد (غ)", summary.NewTotal.Weight.ToString("N3")), ("إجمالي الجديد بعيار 21 (غ)", summary.NewTotal.Gold21K.ToString("N3")),
                ("الكسر (غ)", summary.ScrapTotal.Weight.ToString("N3")), ("الكسر بعيار 21 (غ)", summary.ScrapTotal.Gold21K.ToString("N3"))));
            AddTable(doc, "صافي الثروة", null, Fields(
                ("ذهب بعيار 24 (غ)", summary.NetGold24K.ToString("N3")), ("دينار", summary.NetIQD.ToString("N0")),
                ("دولار", summary.NetUSD.ToString("N2")), ("يورو", summary.NetEUR.ToString("N2")),
                ("سعر غرام عيار 21", summary.GoldPricePerGram21K.ToString("N0")), ("سعر الدولار", summary.UsdToIqdRate.ToString("N0")),
                ("سعر اليورو", summary.EurToIqdRate.ToString("N0")), ("صافي الثروة بعيار 21 (غ)", summary.NetWorthIn21K.ToString("N3"))));
        });
    }

    private static string Period(DateTime? startDate, DateTime? endDate)
        => $"من {startDate?.ToString("yyyy/MM/dd") ?? "البداية"} إلى {endDate?.ToString("yyyy/MM/dd") ?? "اليوم"}";

    /// <summary>Label and value rows for a two-column table; a blank value leaves its row out.</summary>
    private static IEnumerable<string[]> Fields(params (string Label, string Value)[] fields)
        => fields.Where(f => !string.IsNullOrWhiteSpace(f.Value)).Select(f => new[] { f.Label, f.Value });

    /// <summary>
    /// Asks for a printer, then prints a document on the chosen paper: the store header (logo, name,
    /// address, phone, tax number), the title, what content adds, and the note at the foot.
    /// Cancelling the dialog prints nothing.
    /// </summary>
    private static void PrintDocument(string jobName, string title, string storeName, string storeAddress, string phone,
        string vatNumber, string storeLogoBase64, string note, Action<FlowDocument> content)
    {
        var dialog = new PrintDialog();
        // Cancelling returns before anything is built.
        if (dialog.ShowDialog() != true) return;

        var doc = new FlowDocument
        {
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            // One column as wide as the page; a FlowDocument otherwise splits wide pages into columns.
            ColumnWidth = dialog.PrintableAreaWidth,
            PagePadding = new Thickness(24),
            FontFamily = new FontFamily("Segoe UI, Tahoma, Arial"),
            FontSize = 11,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft,
        };

        var logo = InvoiceTemplateStore.LoadImageFromBase64(storeLogoBase64);
        // When no logo image comes back, the header starts at the store name.
        if (logo != null)
            doc.Blocks.Add(new BlockUIContainer(new Image { Source = logo, Height = 60, Stretch = Stretch.Uniform }));
        doc.Blocks.Add(new Paragraph(new Run(storeName)) { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });
        // Blank parts are dropped so no stray separators print. When all three are blank, an empty
        // line still prints.
        var contacts = new[] { storeAddress, phone, string.IsNullOrWhiteSpace(vatNumber) ? string.Empty : "الرقم الضريبي: " + vatNumber }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        doc.Blocks.Add(new Paragraph(new Run(string.Join("  |  ", contacts))) { TextAlignment = TextAlignment.Center, Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0) });
        doc.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(0, 4, 0, 4),
            Margin = new Thickness(0, 8, 0, 8),
        });

        // The content runs after the header, so its blocks follow the title and come before the
        // note.
        content(doc);

        if (!string.IsNullOrWhiteSpace(note))
            doc.Blocks.Add(new Paragraph(new Run(note)) { FontSize = 10, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });

        // A FlowDocument hands out its paginator only through IDocumentPaginatorSource.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, jobName);
    }

    /// <summary>
    /// Adds a bordered table, with a caption and a shaded header row when given; a table with no
    /// rows is left out.
    /// </summary>
    private static void AddTable(FlowDocument doc, string? caption, string[]? headers, IEnumerable<string[]> rows)
    {
        var group = new TableRowGroup();
        foreach (var cells in rows)
            group.Rows.Add(CreateRow(cells, false));
        // This is checked before the header goes in, so a header or caption never prints alone.
        if (group.Rows.Count == 0) return;
        if (headers != null)
            group.Rows.Insert(0, CreateRow(headers, true));

        if (!string.IsNullOrWhiteSpace(caption))
            doc.Blocks.Add(new Paragraph(new Run(caption)) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    private static TableRow CreateRow(string[] cells, bool isHeader)
    {
        // Body rows have no fill and show the page's white background.
        var row = new TableRow { Background = isHeader ? Brushes.Gainsboro : null };
        foreach (var text in cells)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(text)) { Margin = new Thickness(0) })
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4, 2, 4, 2),
                FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
            });
        }
        return row;
    }
}
