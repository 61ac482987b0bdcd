/*
 * Builds and prints supplier documents: purchase invoices and supplier payment or receipt
 * vouchers. Invoices go either to a modal preview window or through a print dialog as an A4 flow
 * document produced by PurchaseInvoiceRenderer. Vouchers are assembled in code as a right-to-left
 * WPF visual with nested borders, laid out to a fixed size and printed with PrintVisual. A shared
 * helper puts an optional store logo, decoded from base64, at the top of each visual's content.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoFen.Wpf.Services;

using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Wpf.Views.Windows;
using ZalvoFen.Application.Features.Settings;
using System.IO;

public class SupplierPrintService : ISupplierPrintService
{
    /// <summary>
    /// With showPreview true, the modal preview window handles the invoice and the method returns
    /// without opening a print dialog here. With showPreview false, it prints directly once the
    /// user confirms the dialog, naming the job "Purchase_" plus the invoice number.
    /// </summary>
    public void PrintPurchaseInvoice(PurchaseInvoiceDto invoice, SystemSettingsDto? settings = null, bool showPreview = true)
    {
        // Runs before either branch, so a null invoice never reaches the preview window or the
        // renderer.
        ArgumentNullException.ThrowIfNull(invoice);
        
        if (showPreview)
        {
            var window = new PurchaseInvoicePrintPreviewWindow(invoice, settings);
            window.ShowDialog();
            return;
        }

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
        {
            var doc = PurchaseInvoiceRenderer.CreateA4FlowDocument(invoice, settings);
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Purchase_" + invoice.InvoiceNumber);
        }
    }

    /// <summary>
    /// Adapts loose values to the DTO-based overload. It calls that overload without showPreview,
    /// so this path always opens the preview window and never prints directly.
    /// </summary>
    public void PrintPurchaseInvoice(string invoiceNumber, string supplierName, DateTime date, decimal totalWeight, decimal totalAmount, decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64 = "")
    {
        // Only storeName, phone and storeLogoBase64 come from the arguments; every other
        // positional value is a fixed constant.
        var dummySettings = new SystemSettingsDto(storeName, "", "", phone, 0, 0, null, 1500, 1600, "", "", 0, 0, 0, 0, false, 0.311034768m, "", null, false, "", 9600, "", 3, null, false, storeLogoBase64);
        
        // The record gets Guid.Empty as its id and an empty item list, so any item-level detail in
        // the preview is empty. The value after "GoldAccount" is totalWeight times 0.875, e.g. 10
        // g gives 8.75.
        var mappedInvoice = new PurchaseInvoiceDto(
            Guid.Empty, invoiceNumber, date, supplierName, currency, 
            totalWeight, totalAmount, paidIQD, paidUSD, paidGold, 
            "", new List<PurchaseInvoiceItemDto>(), 0, "GoldAccount", totalWeight * 0.875m, null, 21);

        PrintPurchaseInvoice(mappedInvoice, dummySettings);
    }

    public void PrintSupplierPaymentReceipt(string supplierName, decimal paidIQD, decimal paidUSD, decimal paidGold, DateTime date, string notes, string storeName, string phone, bool isReceiving = false, string storeLogoBase64 = "")
    {
        // A6 Receipt Print Dialog logic
        PrintDialog dialog = new PrintDialog();
        // Nothing is built when the dialog is cancelled or closed, because ShowDialog returns
        // false or null.
        if (dialog.ShowDialog() == true)
        {
            FrameworkElement receipt = CreatePaymentVisual(supplierName, paidIQD, paidUSD, paidGold, date, notes, storeName, phone, isReceiving, storeLogoBase64);
            
            // A6 Size roughly 559 x 397 points
            receipt.Measure(new Size(559, 397));
            // The element is never hosted in a window, so without Measure and Arrange it would
            // have no layout size and print blank; UpdateLayout completes the pass before
            // printing.
            receipt.Arrange(new Rect(new Size(559, 397)));
            receipt.UpdateLayout();
            
            // date.Ticks is added to the job name so receipts for the same supplier get distinct
            // names.
            dialog.PrintVisual(receipt, $"Payment_{supplierName}_{date.Ticks}");
        }
    }

    /// <summary>
    /// Produces a 559 by 794 invoice visual using the same border and header styling as the payment
    /// receipt, with a totals grid and two signature lines.
    /// </summary>
    private FrameworkElement CreatePurchaseVisual(string invoiceNumber, string supplierName, DateTime date, decimal totalWeight, decimal totalAmount, decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64)
    {
        Brush darkBrush = (Brush)new BrushConverter().ConvertFrom("#111111");
        Brush accentBrush = (Brush)new BrushConverter().ConvertFrom("#333333");
        Brush accentLightBrush = (Brush)new BrushConverter().ConvertFrom("#333333");
        Brush bgLight = (Brush)new BrushConverter().ConvertFrom("#FFFCF5");

        Border mainBorder = new Border
        {
            Width = 559,
            Height = 794,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft
        };
        
        Border outerArtisticThinBorder = new Border
        {
            BorderBrush = accentLightBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(15)
        };

        Border innerArtisticBorder = new Border
        {
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(2),
            Margin = new Thickness(4),
            Background = bgLight,
            Padding = new Thickness(20)
        };

        StackPanel stackPanel = new StackPanel();
        // Added first so that AddLogoToHeader, which inserts at index 0, can still place the logo
        // above this ornament.
        stackPanel.Children.Add(new TextBlock { Text = "❖", FontSize = 24, Foreground = accentBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,5) });
        stackPanel.Children.Add(new TextBlock { Text = storeName, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = darkBrush, HorizontalAlignment = HorizontalAlignment.Center });
        stackPanel.Children.Add(new TextBlock { Text = "فاتورة مشتريات ذهب", FontSize = 18, Foreground = accentLightBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,5,0,20) });

        stackPanel.Children.Add(new Separator { Background = accentBrush, Margin = new Thickness(0,0,0,20) });

        stackPanel.Children.Add(new TextBlock { Text = "رقم الفاتورة: " + invoiceNumber, FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,0,0,5) });
        stackPanel.Children.Add(new TextBlock { Text = $"التاريخ: {date:yyyy/MM/dd HH:mm}", FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,0,0,20) });
        stackPanel.Children.Add(new TextBlock { Text = "المندوب / المورد: " + supplierName, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = darkBrush, Margin = new Thickness(0,0,0,30) });

        // The grid has a label column, a fixed 10-unit gap and a value column, both sized to
        // content. In a right-to-left flow the labels sit on the right.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 30) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Each RowDefinition is added just before its AddRowToGrid call, and row++ passes the
        // current index. This keeps the indices contiguous even when paid rows are skipped. For
        // example, with paidIQD 0 and paidUSD 50, the USD row lands in row 2.
        int row = 0;

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddRowToGrid(grid, row++, "الوزن الإجمالي:", $"{totalWeight:N3} غرام", Brushes.Black);

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddRowToGrid(grid, row++, "المبلغ الإجمالي:", $"{totalAmount:N0} {currency}", Brushes.Black);

        // Each paid line appears only for a positive amount, so zero or negative payments leave no
        // row.
        if (paidIQD > 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddRowToGrid(grid, row++, "الواصل (د.ع):", $"{paidIQD:N0} د.ع", Brushes.Green);
        }
        if (paidUSD > 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddRowToGrid(grid, row++, "الواصل ($):", $"{paidUSD:N2} $", Brushes.Green);
        }
        if (paidGold > 0)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddRowToGrid(grid, row++, "الواصل (ذهب):", $"{paidGold:N3} غرام", Brushes.Green);
        }

        stackPanel.Children.Add(grid);

        stackPanel.Children.Add(new TextBlock { Text = "توقيع المورد: .......................", FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,50,0,0) });
        stackPanel.Children.Add(new TextBlock { Text = "توقيع المستلم: .......................", FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,20,0,0) });

        // Called after all content is in place because the helper inserts at the front of the
        // panel.
        AddLogoToHeader(stackPanel, storeLogoBase64);

        innerArtisticBorder.Child = stackPanel;
        outerArtisticThinBorder.Child = innerArtisticBorder;
        mainBorder.Child = outerArtisticThinBorder;

        return mainBorder;
    }

    /// <summary>
    /// The caller must already have added the RowDefinition for this row index. The value goes in
    /// column 2, leaving column 1 as the spacer.
    /// </summary>
    private void AddRowToGrid(Grid grid, int row, string label, string value, Brush valueBrush)
    {
        var tbLabel = new TextBlock { Text = label, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 5, 0, 5) };
        Grid.SetRow(tbLabel, row);
        Grid.SetColumn(tbLabel, 0);
        grid.Children.Add(tbLabel);
        
        var tbValue = new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = valueBrush, Margin = new Thickness(0, 5, 0, 5) };
        Grid.SetRow(tbValue, row);
        Grid.SetColumn(tbValue, 2);
        grid.Children.Add(tbValue);
    }

    /// <summary>
    /// Builds the 559 by 397 voucher. isReceiving only switches which party appears as payer and
    /// which as beneficiary, plus the title; the amounts are rendered the same either way.
    /// </summary>
    private FrameworkElement CreatePaymentVisual(string supplierName, decimal paidIQD, decimal paidUSD, decimal paidGold, DateTime date, string notes, string storeName, string phone, bool isReceiving, string storeLogoBase64)
    {
        Brush darkBrush = (Brush)new BrushConverter().ConvertFrom("#111111");
        Brush accentBrush = (Brush)new BrushConverter().ConvertFrom("#333333");
        Brush accentLightBrush = (Brush)new BrushConverter().ConvertFrom("#333333");
        Brush bgLight = (Brush)new BrushConverter().ConvertFrom("#FFFCF5");

        // A6 Size: 559 × 397 points
        Border mainBorder = new Border
        {
            Width = 559,
            Height = 397,
            Background = Brushes.White,
            FlowDirection = FlowDirection.RightToLeft
        };
        
        Border outerArtisticThinBorder = new Border
        {
            BorderBrush = accentLightBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10)
        };

        Border innerArtisticBorder = new Border
        {
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(2),
            Margin = new Thickness(3),
            Background = bgLight,
            Padding = new Thickness(15)
        };

        StackPanel stackPanel = new StackPanel();
        // When isReceiving is true, the supplier is the payer and the store is the account
        // credited; when false, the roles are reversed.
        string title = isReceiving ? "وصل استلام من مورد" : "وصل تسديد مورد";
        string fromTo = isReceiving ? "استلمنا من السيد/ة (المورد): " + supplierName : "استلمنا من السيد/ة: " + storeName;
        string payingFor = isReceiving ? "وذلك لحسابنا (محل: " + storeName + ")" : "وذلك لحساب المورد: " + supplierName;

        stackPanel.Children.Add(new TextBlock { Text = "❖", FontSize = 20, Foreground = accentBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,5) });
        stackPanel.Children.Add(new TextBlock { Text = storeName, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = darkBrush, HorizontalAlignment = HorizontalAlignment.Center });
        stackPanel.Children.Add(new TextBlock { Text = title, FontSize = 16, Foreground = accentLightBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,5,0,15) });

        stackPanel.Children.Add(new Separator { Background = accentBrush, Margin = new Thickness(0,0,0,15) });

        stackPanel.Children.Add(new TextBlock { Text = $"التاريخ: {date:yyyy/MM/dd HH:mm}", FontSize = 14, Foreground = darkBrush, Margin = new Thickness(0,0,0,10) });
        stackPanel.Children.Add(new TextBlock { Text = fromTo, FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,0,0,5) });

        // The amounts are placed side by side on one line. If all three are zero or less, only the
        // label is shown.
        var amountStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,5,0,10) };
        amountStack.Children.Add(new TextBlock { Text = "المبلغ: ", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = darkBrush });
        
        // The trailing spaces inside the IQD and USD texts separate them from the next amount in
        // the horizontal panel.
        if (paidIQD > 0)
            amountStack.Children.Add(new TextBlock { Text = $"{paidIQD:N0} د.ع  ", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.Green });
        if (paidUSD > 0)
            amountStack.Children.Add(new TextBlock { Text = $"{paidUSD:N2} $  ", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.Green });
        if (paidGold > 0)
            amountStack.Children.Add(new TextBlock { Text = $"{paidGold:N3} غرام ذهب", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.Green });

        stackPanel.Children.Add(amountStack);

        stackPanel.Children.Add(new TextBlock { Text = payingFor, FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,0,0,5) });
        
        // The notes line is left out when notes is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            stackPanel.Children.Add(new TextBlock { Text = "ملاحظات: " + notes, FontSize = 14, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0,5,0,0) });
        }

        stackPanel.Children.Add(new TextBlock { Text = "توقيع المستلم: .......................", FontSize = 16, Foreground = darkBrush, Margin = new Thickness(0,30,0,0) });

        AddLogoToHeader(stackPanel, storeLogoBase64);

        innerArtisticBorder.Child = stackPanel;
        outerArtisticThinBorder.Child = innerArtisticBorder;
        mainBorder.Child = outerArtisticThinBorder;

        return mainBorder;
    }

    /// <summary>
    /// Does nothing for null, empty or whitespace input.
    /// </summary>
    private void AddLogoToHeader(StackPanel stackPanel, string storeLogoBase64)
    {
        if (!string.IsNullOrWhiteSpace(storeLogoBase64))
        {
            try
            {
                // Invalid base64 or undecodable image data throws here, and the catch below turns
                // that into a visual without a logo.
                using (var ms = new MemoryStream(Convert.FromBase64String(storeLogoBase64)))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image before EndInit returns; without it, the bitmap
                    // would try to read the stream after the using block disposes it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared without keeping any
                    // tie to the disposed stream.
                    bitmap.Freeze();
                    
                    var img = new Image
                    {
                        Source = bitmap,
                        Height = 80,
                        Margin = new Thickness(0, 0, 0, 10),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Stretch = Stretch.Uniform
                    };
                    // Index 0 puts the logo above every element already in the panel, including
                    // the ornament and the store name.
                    stackPanel.Children.Insert(0, img);
                }
            }
            catch
            {
                // Ignore image loading errors to prevent print crashes
            }
        }
    }
}
