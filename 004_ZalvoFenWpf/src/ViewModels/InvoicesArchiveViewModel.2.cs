/*
 * Backs the invoice archive screen: a date-range and text query fetches invoice summaries through
 * the mediator, and a second, in-memory filter narrows the loaded list as the user types.
 * Selecting an invoice loads its header figures and line items into the detail properties, and the
 * line items have their own name and weight filter. Edit hands the invoice id to the shell, cancel
 * runs a confirm, reason and command sequence, and reprint rebuilds cart rows for the print
 * service. After a search or a successful cancel the list is rebuilt and the first invoice is
 * selected, which in turn reloads the details.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;
using MediatR;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Threading.Tasks;
using System.Linq;
using ZalvoFen.Wpf.Views;
using Microsoft.Win32;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.ViewModels;

public partial class InvoicesArchiveViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly IPrintService _printService;
    /// <summary>
    /// Default views of the current list and detail collections, kept so the filter change handlers
    /// can call Refresh; each is replaced whenever its collection is replaced.
    /// </summary>
    private ICollectionView? _invoicesCollectionView;
    private ICollectionView? _detailsCollectionView;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private DateTime _startDate;

    [ObservableProperty]
    private DateTime _endDate;

    [ObservableProperty]
    private ObservableCollection<InvoiceSummaryDto> _invoicesList = new();

    [ObservableProperty]
    private InvoiceSummaryDto? _selectedInvoice;

    [ObservableProperty]
    private ObservableCollection<InvoiceLineItemDto> _selectedInvoiceItems = new();

    [ObservableProperty]
    private string _inlineSearchText = "";

    [ObservableProperty]
    private string _detailSearchText = "";

    [ObservableProperty]
    private string _weightSearchText = "";

    [ObservableProperty]
    private string _detailCustomerName = "";

    [ObservableProperty]
    private string _detailInvoiceNumber = "";

    [ObservableProperty]
    private string _detailDate = "";

    [ObservableProperty]
    private decimal _detailTotalGold;

    [ObservableProperty]
    private decimal _detailTotalLabor;

    [ObservableProperty]
    private decimal _detailDiscountAmount;

    [ObservableProperty]
    private decimal _detailGrandTotal;

    public InvoicesArchiveViewModel(IMediator mediator, IPrintService printService, MainShellViewModel shellViewModel)
    {
        _mediator = mediator;
        _printService = printService;
        _shellViewModel = shellViewModel;
        
        // The range starts on the first day of the current month and ends now, so the first query
        // covers month-to-date.
        StartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        EndDate = DateTime.Now;
        
        // Automatically trigger search to populate invoices
        _ = SearchAsync();
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        try
        {
            // Pushes the end to the last tick of the chosen day, so an end of midnight becomes
            // 23:59:59.9999999 of the same day and invoices from any time that day are included.
            var end = EndDate.Date.AddDays(1).AddTicks(-1);
            var result = await _mediator.Send(new GetFilteredInvoicesQuery(SearchText, StartDate, end));
            // SearchText is sent to the query, while InlineSearchText only filters what this call
            // loaded.
            InvoicesList = new ObservableCollection<InvoiceSummaryDto>(result);
            
            // A new collection gets its own default view, so the filter has to be attached again
            // after every search or the inline text would stop applying.
            _invoicesCollectionView = CollectionViewSource.GetDefaultView(InvoicesList);
            _invoicesCollectionView.Filter = FilterInvoices;

            if (InvoicesList.Any())
            {
                // Setting the selection runs OnSelectedInvoiceChanged, which loads the details of
                // this first invoice; an empty result clears them instead.
                SelectedInvoice = InvoicesList.First();
            }
            else
            {
                SelectedInvoice = null;
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// An item passes when the trimmed inline text is blank or found, ignoring case, in the invoice
    /// number, customer name or phone; null fields count as no match.
    /// </summary>
    private bool FilterInvoices(object obj)
    {
        if (obj is not InvoiceSummaryDto invoice) return false;
        if (string.IsNullOrWhiteSpace(InlineSearchText)) return true;

        var term = InlineSearchText.Trim();
        return (invoice.InvoiceNumber?.Contains(term, StringComparison.OrdinalIgnoreCase) == true) ||
               (invoice.CustomerName?.Contains(term, StringComparison.OrdinalIgnoreCase) == true) ||
               (invoice.Phone?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
    }

    [RelayCommand]
    public void ClearFilters()
    {
        // Setting InlineSearchText, DetailSearchText and WeightSearchText runs their change
        // handlers, so the current views refresh before the new search replaces the list.
        SearchText = "";
        InlineSearchText = "";
        WeightSearchText = "";
        DetailSearchText = "";
        StartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        EndDate = DateTime.Now;
        _ = SearchAsync();
    }

    /// <summary>
    /// Set only in the constructor and used to move to the POS screen for editing.
    /// </summary>
    private readonly MainShellViewModel _shellViewModel;

    [RelayCommand]
    public async Task EditInvoiceAsync(object? parameter)
    {
        // Use the invoice from the row button directly
        var invoice = parameter as InvoiceSummaryDto ?? SelectedInvoice;
        if (invoice == null)
        {
            MessageBox.Show("يرجى اختيار فاتورة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await _shellViewModel.NavigateToPOSForEditAsync(invoice.Id);
    }

    [RelayCommand]
    public async Task CancelInvoiceAsync(object? parameter)
    {
        // Use the invoice from the row button directly
        var invoice = parameter as InvoiceSummaryDto ?? SelectedInvoice;
        if (invoice == null)
        {
            MessageBox.Show("يرجى اختيار فاتورة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The DTO decides whether cancelling is allowed; when it says no, nothing is sent.
        if (!invoice.CanBeCancelled)
        {
            MessageBox.Show("لا يمكن إلغاء هذه الفاتورة لأنها تحتوي مرتجعات أو تم ضمها لتقرير الصندوق.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var grandTotal = invoice.GrandTotal;
        var amountPaid = invoice.AmountPaid;
        // Clamped at zero, so an overpaid invoice shows no debt: a total of 100 with 120 paid
        // gives 0, not -20.
        var remainingDebt = Math.Max(0m, grandTotal - amountPaid);
        var unit = invoice.Currency == "USD" ? " $" : " د.ع";
        var format = invoice.Currency == "USD" ? "N2" : "N0";

        decimal displayGrandTotal = grandTotal;
        decimal displayAmountPaid = amountPaid;
        decimal displayRemainingDebt = remainingDebt;

        // For USD invoices the stored amounts are divided by the settings rate and rounded to two
        // places; a total of 300000 at the fallback 1500 shows as 200.00. If the settings query
        // throws, the amounts are shown unconverted.
        if (invoice.Currency == "USD")
        {
            try
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                decimal rate = settings != null && settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
                displayGrandTotal = Math.Round(grandTotal / rate, 2);
                displayAmountPaid = Math.Round(amountPaid / rate, 2);
                displayRemainingDebt = Math.Round(remainingDebt / rate, 2);
            }
            catch { }
        }

        string confirmationMessage;
        // The wording depends on whether any cash was taken: with a payment it lists the paid
        // amount as the refund, without one it only mentions returning stock and reversing the
        // entry.
        if (amountPaid > 0)
        {
            confirmationMessage = $"تأكيد إلغاء الفاتورة رقم: {invoice.InvoiceNumber}\n\n" +
                $"• قيمة الفاتورة: {displayGrandTotal.ToString(format)}{unit}\n" +
                $"• المبالغ النقدية المستلمة: {displayAmountPaid.ToString(format)}{unit}\n" +
                $"• الدين المتبقي: {displayRemainingDebt.ToString(format)}{unit}\n" +
                $"• المبلغ الذي سيُسجل كاسترداد نقدي للزبون: {displayAmountPaid.ToString(format)}{unit}\n\n" +
                $"⚠️ بتأكيد الإلغاء، فإنك تُقر بأنك أرجعت هذا المبلغ النقدي إلى الزبون، وسيقوم النظام بإرجاع الذهب للمخزن وتسجيل صرف الاسترداد وتسوية الفاتورة محاسبياً تلقائياً.\n\n" +
                $"هل تريد تأكيد الإلغاء واسترداد المبلغ؟";
        }
        else
        {
            confirmationMessage = $"تأكيد إلغاء الفاتورة رقم: {invoice.InvoiceNumber}\n\n" +
                $"• قيمة الفاتورة: {displayGrandTotal.ToString(format)}{unit}\n" +
                $"• لم يتم استلام أي مبالغ نقدية مسبقاً على هذه الفاتورة.\n\n" +
                $"سيتم إرجاع جميع القطع الذهبية إلى المخزن وإلغاء الدين وعكس القيد المحاسبي للفاتورة.\n\n" +
                $"هل أنت متأكد من الإلغاء؟";
        }

        // The dialog defaults to No, so only an explicit Yes continues.
        if (MessageBox.Show(confirmationMessage, "تأكيد إلغاء الفاتورة واسترداد المبالغ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var reasonDialog = new InputDialog("أدخل سبب إلغاء الفاتورة:", "سبب الإلغاء", "");
        var reasonResult = reasonDialog.ShowDialog();
        // ShowDialog returns a nullable bool; false or null both abort.
        if (reasonResult != true) return;

        // A reason that is missing or only whitespace stops the cancel before any command is sent.
        var reason = reasonDialog.InputValue?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(reason))
        {
            MessageBox.Show("يجب إدخال سبب الإلغاء.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The refund is the raw AmountPaid, not the converted display value, so it stays in
            // the same units as the stored totals.
            await _mediator.Send(new CancelSalesInvoiceCommand(invoice.Id, reason, refundAmount: amountPaid));
            MessageBox.Show($"تم إلغاء الفاتورة رقم {invoice.InvoiceNumber} وإرجاع الذهب للمخزن بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            
            // Re-load or refresh the list
            await SearchAsync();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is turned into a user message keyed by this screen; any
            // other exception gets a fixed generic message.
            MessageBox.Show(UserErrorMessages.From(ex, "InvoicesArchive"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء إلغاء الفاتورة. يرجى المحاولة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reprints the selected invoice; line items are loaded with GetInvoiceDetailsQuery for the
    /// same invoice. A null invoice or details result prints nothing and shows no message.
    /// </summary>
    [RelayCommand]
    public async Task ReprintInvoiceAsync()
    {
        // Unlike edit and cancel, reprint takes no row parameter and works only from
        // SelectedInvoice.
        if (SelectedInvoice == null)
        {
            MessageBox.Show("يرجى تحديد فاتورة أولاً للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Load full invoice details
            var invoiceId = SelectedInvoice.Id;
            var invoice = await _mediator.Send(new GetInvoiceByIdQuery(invoiceId));
            var details = invoice != null ? await _mediator.Send(new GetInvoiceDetailsQuery(invoiceId)) : null;
            if (invoice != null && details != null)
            {
                // Map to CartItemViewModels
                var items = details.Items.Select(x => new CartItemViewModel
                {
                    ProductName = x.ProductName,
                    ItemType = x.ItemType,
                    Barcode = x.Barcode,
                    Karat = x.Karat,
                    Weight = x.Weight,
                    GoldValue = x.GoldValue,
                    LaborCost = x.LaborCost,
                    StoneCost = x.StoneCost,
                    Total = x.TotalAmount
                }).ToList();

                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                var storeName = settings.StoreName;
                var storeAddress = settings.StoreAddress;
                var phone = settings.ContactPhone;
                var taxNumber = settings.TaxNumber;
                var note = settings.InvoiceNote;
                // Store header fields, note and logo come from system settings, and a fixed
                // currency suffix is passed whatever the invoice currency.
                _printService.PrintInvoice(invoice, items, storeName, storeAddress, phone, taxNumber, note, "د.ع", 1, settings.StoreLogoBase64);
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills the detail panel from the details query; a null result leaves the previous values and
    /// items in place.
    /// </summary>
    private async Task LoadInvoiceDetailsAsync(Guid invoiceId)
    {
        try
        {
            var details = await _mediator.Send(new GetInvoiceDetailsQuery(invoiceId));
            if (details != null)
            {
                DetailCustomerName = details.CustomerName;
                DetailInvoiceNumber = details.InvoiceNumber;
                // The "g" format gives the short date and short time of the current culture.
                DetailDate = details.Date.ToString("g");
                DetailTotalGold = details.TotalGoldValue;
                DetailTotalLabor = details.TotalLabor;
                DetailDiscountAmount = details.DiscountAmount;
                DetailGrandTotal = details.GrandTotal;
                SelectedInvoiceItems = new ObservableCollection<InvoiceLineItemDto>(details.Items);
                
                _detailsCollectionView = CollectionViewSource.GetDefaultView(SelectedInvoiceItems);
                // The detail filter is attached to the new collection's view, for the same reason
                // as in SearchAsync.
                _detailsCollectionView.Filter = FilterDetails;
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// Both the text and the weight condition must hold; a blank box counts as a match for its
    /// condition.
    /// </summary>
    private bool FilterDetails(object obj)
    {
        if (obj is not InvoiceLineItemDto item) return false;

        bool nameMatch = true;
        bool weightMatch = true;

        if (!string.IsNullOrWhiteSpace(DetailSearchText))
        {
            var term = DetailSearchText.Trim();
            nameMatch = (item.ProductName?.Contains(term, StringComparison.OrdinalIgnoreCase) == true) ||
                        (item.Barcode?.Contains(term, StringComparison.OrdinalIgnoreCase) == true) ||
                        (item.ItemType?.Contains(term, StringComparison.OrdinalIgnoreCase) == true);
        }

        if (!string.IsNullOrWhiteSpace(WeightSearchText))
        {
            // A comma is turned into a dot and the text is parsed with the invariant culture, so
            // "12,5" and "12.5" both mean 12.5.
            var wTerm = WeightSearchText.Trim().Replace(',', '.');
            // A parsed number matches weights within 0.001: 12.5 matches 12.5004 but not 12.502.
            // Text that does not parse is looked for inside the weight formatted with three
            // decimals.
            weightMatch = decimal.TryParse(wTerm, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedWeight) 
                ? Math.Abs(item.Weight - parsedWeight) < 0.001m 
                : item.Weight.ToString("N3").Contains(wTerm);
        }

        return nameMatch && weightMatch;
    }

    private void ClearDetails()
    {
        DetailCustomerName = "";
        DetailInvoiceNumber = "";
        DetailDate = "";
        DetailTotalGold = 0;
        DetailTotalLabor = 0;
        DetailDiscountAmount = 0;
        DetailGrandTotal = 0;
        // The items collection is emptied in place, and the view is dropped so detail filter
        // changes do nothing until the next load.
        SelectedInvoiceItems.Clear();
        _detailsCollectionView = null;
    }

    partial void OnInlineSearchTextChanged(string value) => _invoicesCollectionView?.Refresh();
    partial void OnDetailSearchTextChanged(string value) => _detailsCollectionView?.Refresh();
    partial void OnWeightSearchTextChanged(string value) => _detailsCollectionView?.Refresh();

    /// <summary>
    /// Called when the selection changes; a selection starts an untracked detail load, and no
    /// selection clears the panel.
    /// </summary>
    partial void OnSelectedInvoiceChanged(InvoiceSummaryDto? value)
    {
        if (value != null)
        {
            _ = LoadInvoiceDetailsAsync(value.Id);
        }
        else
        {
            ClearDetails();
        }
    }
}
