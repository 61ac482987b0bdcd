/*
 * Backs the sales invoice archive screen. The user picks a date range and a server-side search
 * text, and the invoice list and its labor-profit summary card load together for that range. A
 * client-side inline filter and per-line text and weight filters then narrow what is already
 * loaded. Changing the selected invoice triggers a load of its header totals, supplier-labor panel
 * and line items, or clears them when nothing is selected. Commands edit an invoice through the
 * shell, cancel it after confirmation and a required reason, or reprint it, and a successful
 * cancel reloads the whole list.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;
using System.Threading.Tasks;
using ZalvoFen.Domain.Entities;
using System.Windows.Data;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.ComponentModel;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class InvoicesArchiveViewModel : ObservableObject
    {
        /// <summary>
        /// Sends every query and command; all data on this screen comes through it.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly IPrintService _printService;
        /// <summary>
        /// Default WPF view over the current InvoicesList. It stays null until the first search,
        /// which is why the inline-search handler refreshes it with a null-conditional call.
        /// </summary>
        private ICollectionView? _invoicesCollectionView;
        /// <summary>
        /// Default view over SelectedInvoiceItems. It is null until an invoice's details load and
        /// is reset to null by ClearDetails, so detail-filter changes then do nothing.
        /// </summary>
        private ICollectionView? _detailsCollectionView;

        /// <summary>
        /// Server-side range start. It is combined with EndDate and SearchText in each query.
        /// </summary>
        [ObservableProperty]
        private DateTime _startDate;

        [ObservableProperty]
        private DateTime _endDate;

        /// <summary>
        /// Server-side search text passed to both the invoice query and the labor summary query,
        /// unlike InlineSearchText, which only filters rows already loaded.
        /// </summary>
        [ObservableProperty]
        private string _searchText = "";

        [ObservableProperty]
        private ObservableCollection<InvoiceSummaryDto> _invoicesList = new();

        [ObservableProperty]
        private InvoiceSummaryDto? _selectedInvoice;

        [ObservableProperty]
        private ObservableCollection<InvoiceLineItemDto> _selectedInvoiceItems = new();

        /// <summary>
        /// Client-side filter over the loaded invoices, matched against number, customer name and
        /// phone.
        /// </summary>
        [ObservableProperty]
        private string _inlineSearchText = "";

        [ObservableProperty]
        private string _detailSearchText = "";

        /// <summary>
        /// Weight filter for the selected invoice's line items; see FilterDetails for how it is
        /// matched.
        /// </summary>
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

        /// <summary>
        /// Used only to hand off an invoice to the point-of-sale screen for editing.
        /// </summary>
        private readonly MainShellViewModel _shellViewModel;

        // ── مصنعية المورد (تقرير المبيعات) ───────────────────────────────
        [ObservableProperty]
        private decimal _summaryTotalSales;

        /// <summary>
        /// The summary fields below are filled from one labor summary result in
        /// LoadLaborSummaryAsync and are refreshed on every search.
        /// </summary>
        [ObservableProperty]
        private decimal _summaryCustomerLabor;

        [ObservableProperty]
        private decimal _summarySupplierLaborIQD;

        [ObservableProperty]
        private string _summarySupplierUsdText = "";

        /// <summary>
        /// Kept numerically as well as in SummarySupplierUsdText, which is empty when this is zero.
        /// </summary>
        [ObservableProperty]
        private decimal _summarySupplierLaborUSD;

        /// <summary>
        /// Always holds a non-negative magnitude; the sign is carried by SummaryIsLoss and
        /// SummaryProfitTitle.
        /// </summary>
        [ObservableProperty]
        private decimal _summaryProfit;

        [ObservableProperty]
        private bool _summaryIsLoss;

        [ObservableProperty]
        private string _summaryProfitTitle = "ربح المصنعية";

        [ObservableProperty]
        private string _summaryCoverageText = "";

        /// <summary>
        /// The Detail* supplier-labor fields below are set by ApplySupplierLaborDetails and reset
        /// by ClearDetails.
        /// </summary>
        [ObservableProperty]
        private bool _detailHasSupplierLabor;

        [ObservableProperty]
        private string _detailSupplierLaborText = "";

        [ObservableProperty]
        private bool _detailHasNet;

        [ObservableProperty]
        private decimal _detailNetAfterSupplier;

        [ObservableProperty]
        private string _detailNetNote = "";

        public InvoicesArchiveViewModel(IMediator mediator, IPrintService printService, MainShellViewModel shellViewModel)
        {
            _mediator = mediator;
            _printService = printService;
            _shellViewModel = shellViewModel;
            // Default range runs from the first day of the current month to now; ClearFilters
            // restores the same range.
            StartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            EndDate = DateTime.Now;
            // The initial load starts here without being awaited, so the constructor returns
            // before data arrives.
            SearchAsync();
        }

        [RelayCommand]
        public async Task SearchAsync()
        {
            try
            {
                // Extends the end date to the last tick of its day so invoices from the whole day
                // are included; an EndDate at 14:30 becomes 23:59:59.9999999 of that same day.
                var endOfDay = EndDate.Date.AddDays(1).AddTicks(-1);
                var invoices = await _mediator.Send(new GetFilteredInvoicesQuery(SearchText, StartDate, endOfDay));
                // A new collection instance is created on each search, so the default view must be
                // fetched again and the filter reattached to it below.
                InvoicesList = new ObservableCollection<InvoiceSummaryDto>(invoices);
                _invoicesCollectionView = CollectionViewSource.GetDefaultView(InvoicesList);
                _invoicesCollectionView.Filter = FilterInvoices;
                // أرقام مصنعية المورد لنفس الفترة.
                await LoadLaborSummaryAsync(endOfDay);
                if (InvoicesList.Any())
                {
                    // Selecting the first invoice fires OnSelectedInvoiceChanged, which loads that
                    // invoice's details.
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

        private bool FilterInvoices(object obj)
        {
            // Items that are not invoice summaries are hidden; an empty inline search shows every
            // invoice.
            if (obj is not InvoiceSummaryDto invoice) return false;
            if (string.IsNullOrWhiteSpace(InlineSearchText)) return true;

            var query = InlineSearchText.Trim();
            // A case-insensitive substring match on any of the three fields keeps the row. Null
            // fields never match.
            return (invoice.InvoiceNumber?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                   (invoice.CustomerName?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                   (invoice.Phone?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
        }

        [RelayCommand]
        public void ClearFilters()
        {
            SearchText = "";
            InlineSearchText = "";
            WeightSearchText = "";
            DetailSearchText = "";
            StartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            EndDate = DateTime.Now;
            // The reload is not awaited, so this command completes before the list refreshes.
            SearchAsync();
        }

        [RelayCommand]
        public async Task EditInvoiceAsync(object? parameter)
        {
            // A row-level button can pass its own invoice; otherwise the current selection is
            // used.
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
            var invoice = parameter as InvoiceSummaryDto ?? SelectedInvoice;
            if (invoice == null)
            {
                MessageBox.Show("يرجى اختيار فاتورة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // The server-computed flag blocks the cancel before any confirmation is shown.
            if (!invoice.CanBeCancelled)
            {
                MessageBox.Show("لا يمكن إلغاء هذه الفاتورة لأنها تحتوي مرتجعات أو تم ضمها لتقرير الصندوق.", 
                    "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // المبالغ محفوظة بالدينار دائماً — للفواتير بالدولار نحوّل العرض للدولار.
            decimal grandTotal = invoice.GrandTotal;
            decimal amountPaid = invoice.AmountPaid;
            // Clamped at zero so an overpaid invoice shows no negative debt.
            decimal remainingDebt = Math.Max(0, grandTotal - amountPaid);
            string unit = invoice.Currency == "USD" ? " $" : " د.ع";
            string format = invoice.Currency == "USD" ? "N2" : "N0";

            decimal displayGrandTotal = grandTotal;
            decimal displayAmountPaid = amountPaid;
            decimal displayRemainingDebt = remainingDebt;
            // USD invoices show dinar amounts converted at the system rate, falling back to 1500
            // when settings are missing or the rate is not positive. For example, 1,500,000 total
            // and 300,000 paid at rate 1500 show as 1000.00 and 200.00, with 800.00 remaining. If
            // the settings query throws, the display values stay as the stored dinar amounts.
            if (invoice.Currency == "USD")
            {
                try
                {
                    var rateSettings = await _mediator.Send(new GetSystemSettingsQuery());
                    decimal rate = rateSettings != null && rateSettings.UsdToIqdRate > 0 ? rateSettings.UsdToIqdRate : 1500m;
                    displayGrandTotal = Math.Round(grandTotal / rate, 2);
                    displayAmountPaid = Math.Round(amountPaid / rate, 2);
                    displayRemainingDebt = Math.Round(remainingDebt / rate, 2);
                }
                catch { }
            }

            string confirmMessage;
            // When money was received, the message lists the paid amount as the refund the user
            // confirms was returned. Otherwise a shorter message states that nothing was paid.
            if (amountPaid > 0)
            {
                confirmMessage = $"تأكيد إلغاء الفاتورة رقم: {invoice.InvoiceNumber}\n\n" +
                                 $"• قيمة الفاتورة: {displayGrandTotal.ToString(format)}{unit}\n" +
                                 $"• المبالغ النقدية المستلمة: {displayAmountPaid.ToString(format)}{unit}\n" +
                                 $"• الدين المتبقي: {displayRemainingDebt.ToString(format)}{unit}\n" +
                                 $"• المبلغ الذي سيُسجل كاسترداد نقدي للزبون: {displayAmountPaid.ToString(format)}{unit}\n\n" +
                                 "⚠️ بتأكيد الإلغاء، فإنك تُقر بأنك أرجعت هذا المبلغ النقدي إلى الزبون، وسيقوم النظام بإرجاع الذهب للمخزن وتسجيل صرف الاسترداد وتسوية الفاتورة محاسبياً تلقائياً.\n\n" +
                                 "هل تريد تأكيد الإلغاء واسترداد المبلغ؟";
            }
            else
            {
                confirmMessage = $"تأكيد إلغاء الفاتورة رقم: {invoice.InvoiceNumber}\n\n" +
                                 $"• قيمة الفاتورة: {displayGrandTotal.ToString(format)}{unit}\n" +
                                 "• لم يتم استلام أي مبالغ نقدية مسبقاً على هذه الفاتورة.\n\n" +
                                 "سيتم إرجاع جميع القطع الذهبية إلى المخزن وإلغاء الدين وعكس القيد المحاسبي للفاتورة.\n\n" +
                                 "هل أنت متأكد من الإلغاء؟";
            }
            
            // The default button is No, so pressing Enter does not cancel the invoice.
            var confirm = MessageBox.Show(confirmMessage, "تأكيد إلغاء الفاتورة واسترداد المبالغ",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;
            
            var dialog = new Views.InputDialog("أدخل سبب إلغاء الفاتورة:", "سبب الإلغاء", "");
            if (dialog.ShowDialog() != true) return;
            
            // A reason is mandatory; dismissing the dialog or entering only whitespace aborts
            // without sending anything.
            string cancellationReason = dialog.InputValue?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(cancellationReason))
            {
                MessageBox.Show("يجب إدخال سبب الإلغاء.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            try
            {
                // نمرر المبلغ المدفوع صراحةً لتسجيل الاسترداد
                await _mediator.Send(new CancelSalesInvoiceCommand(invoice.Id, cancellationReason, amountPaid));
                MessageBox.Show($"تم إلغاء الفاتورة رقم {invoice.InvoiceNumber} وإرجاع الذهب للمخزن بنجاح.", 
                    "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // The reload updates the CanBeCancelled flags, the list and the labor summary
                // after the cancel.
                await SearchAsync();
            }
            catch (InvalidOperationException ioEx)
            {
                // Invalid-operation failures are turned into a user message keyed by this screen's
                // context; any other failure gets a generic message.
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ioEx, "InvoicesArchive"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء إلغاء الفاتورة. يرجى المحاولة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public async Task ReprintInvoiceAsync()
        {
            // Unlike edit and cancel, reprint takes no parameter and only acts on the current
            // selection.
            if (SelectedInvoice == null)
            {
                MessageBox.Show("يرجى تحديد فاتورة أولاً للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var invoiceId = SelectedInvoice.Id;
                var invoice = await _mediator.Send(new GetInvoiceByIdQuery(invoiceId));
                var details = await _mediator.Send(new GetInvoiceDetailsQuery(invoiceId));
                // If either the header or the details query returns null, nothing is printed and
                // no message is shown.
                if (invoice != null && details != null)
                {
                    // Line items are loaded for the same invoice as the header, independent of
                    // the details pane.
                    var cartItems = details.Items.Select(x => new CartItemViewModel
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

                    // Store details for the printout come from system settings. The amounts are
                    // passed with the dinar unit and a rate of 1.0.
                    var settings = await _mediator.Send(new GetSystemSettingsQuery());
                    string storeName = settings.StoreName;
                    string storeAddress = settings.StoreAddress;
                    string contactPhone = settings.ContactPhone;
                    string taxNumber = settings.TaxNumber;
                    string invoiceNote = settings.InvoiceNote;

                    _printService.PrintInvoice(
                        invoice, cartItems, storeName, storeAddress, contactPhone, taxNumber, invoiceNote,
                        "د.ع", 1.0m, settings.StoreLogoBase64
                    );
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadInvoiceDetailsAsync(Guid invoiceId)
        {
            try
            {
                // Any failure in this load shows a generic message and leaves the previous details
                // on screen.
                var details = await _mediator.Send(new GetInvoiceDetailsQuery(invoiceId));
                if (details != null)
                {
                    DetailCustomerName = details.CustomerName;
                    DetailInvoiceNumber = details.InvoiceNumber;
                    DetailDate = details.Date.ToString("g");
                    DetailTotalGold = details.TotalGoldValue;
                    DetailTotalLabor = details.TotalLabor;
                    DetailDiscountAmount = details.DiscountAmount;
                    DetailGrandTotal = details.GrandTotal;
                    ApplySupplierLaborDetails(details);

                    // The items collection is replaced, so its default view is fetched again and
                    // the detail filter reattached, as in SearchAsync.
                    SelectedInvoiceItems = new ObservableCollection<InvoiceLineItemDto>(details.Items);
                    _detailsCollectionView = CollectionViewSource.GetDefaultView(SelectedInvoiceItems);
                    _detailsCollectionView.Filter = FilterDetails;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }

        // بطاقة المصنعية في تقرير المبيعات

        private async Task LoadLaborSummaryAsync(DateTime endDate)
        {
            // Uses the same SearchText, StartDate and end-of-day bound as the invoice query, so
            // the card matches the listed range. It has no catch of its own, so failures surface
            // in SearchAsync.
            var summary = await _mediator.Send(new GetInvoicesLaborSummaryQuery(SearchText, StartDate, endDate));
            var labor = summary.Labor;

            SummaryTotalSales = summary.TotalSales;
            SummaryCustomerLabor = labor.CustomerLabor;
            SummarySupplierLaborIQD = labor.SupplierLaborIQD;
            SummarySupplierUsdText = UsdText(labor.SupplierLaborUSD);
            SummarySupplierLaborUSD = labor.SupplierLaborUSD;
            // A profit of -25000 is stored as 25000 with SummaryIsLoss true and the title switched
            // to the loss wording.
            SummaryProfit = Math.Abs(labor.Profit);
            SummaryIsLoss = labor.Profit < 0;
            SummaryProfitTitle = labor.Profit < 0 ? "خسارة المصنعية" : "ربح المصنعية";
            SummaryCoverageText = CoverageText(labor);
        }

        /// <summary>
        /// Returns an empty string for zero or negative amounts, so the USD note only appears when
        /// there is USD supplier labor.
        /// </summary>
        public static string UsdText(decimal usd) =>
            usd > 0 ? $"+ {usd:N2} $ بالدولار (تُذكر فقط ولا تدخل في الحساب)" : "";

        public static string CoverageText(LaborProfitTotals labor)
        {
            // With no items sold in the range, a fixed message is returned instead of the coverage
            // breakdown.
            if (labor.Items == 0)
            {
                return "لا توجد قطع مباعة في هذه الفترة.";
            }

            // Lists each category left out of the calculation, but only those with a nonzero
            // count. For example, Items 10, CountedItems 6, UsdItems 2, MissingItems 1 and
            // TrayItems 1 give the basis of 6 of 10 followed by three skipped parts joined with
            // the Arabic comma.
            var skipped = new List<string>();
            if (labor.UsdItems > 0) skipped.Add($"{labor.UsdItems} مصنعية مورّدها بالدولار");
            if (labor.MissingItems > 0) skipped.Add($"{labor.MissingItems} بلا مصنعية مورد");
            if (labor.TrayItems > 0) skipped.Add($"{labor.TrayItems} من الصواني");

            string basis = $"محسوب على {labor.CountedItems} قطعة من {labor.Items} (مصنعية المورد بالدينار)";
            return skipped.Count == 0
                ? basis
                : basis + " — تم تخطي: " + string.Join("، ", skipped);
        }

        /// <summary>
        /// يملأ لوحة «مصنعية المورد» وملخص ربح المصنعية داخل تفاصيل الفاتورة المحددة.
        /// </summary>
        private void ApplySupplierLaborDetails(InvoiceDetailsDto details)
        {
            DetailHasSupplierLabor = details.HasSupplierLabor;

            // IQD 50000 and USD 12.5 give the two parts formatted N0 and N2 joined by a plus sign.
            // With neither present, the text reads as not recorded.
            var parts = new List<string>();
            if (details.SupplierLaborIQD > 0) parts.Add($"{details.SupplierLaborIQD:N0} د.ع");
            if (details.SupplierLaborUSD > 0) parts.Add($"{details.SupplierLaborUSD:N2} $");
            DetailSupplierLaborText = parts.Count == 0 ? "غير مسجّلة" : string.Join(" + ", parts);

            // The net figure is shown only when dinar supplier labor exists. A note then states
            // that any USD supplier labor was not subtracted from it.
            DetailHasNet = details.SupplierLaborIQD > 0;
            DetailNetAfterSupplier = details.NetAfterSupplierLabor;
            DetailNetNote = details.SupplierLaborUSD > 0
                ? $"لم يُطرح منه {details.SupplierLaborUSD:N2} $ مصنعية مورد بالدولار"
                : "";
        }

        private bool FilterDetails(object obj)
        {
            // Text and weight filters must both pass; an empty filter counts as passing.
            if (obj is not InvoiceLineItemDto item) return false;
            bool matchesText = true;
            bool matchesWeight = true;

            if (!string.IsNullOrWhiteSpace(DetailSearchText))
            {
                var query = DetailSearchText.Trim();
                matchesText = (item.ProductName?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                              (item.Barcode?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                              (item.ItemType?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);
            }

            if (!string.IsNullOrWhiteSpace(WeightSearchText))
            {
                // Commas become dots so either decimal mark parses under the invariant culture; an
                // input of 2,5 becomes 2.5.
                var weightQuery = WeightSearchText.Trim().Replace(',', '.');
                if (decimal.TryParse(weightQuery, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal filterWeight))
                {
                    // A parsed weight matches within a tolerance below 0.001. A weight of 2.5004
                    // matches 2.5, while 2.501 does not because the difference equals the
                    // tolerance.
                    matchesWeight = Math.Abs(item.Weight - filterWeight) < 0.001m;
                }
                else
                {
                    // Input that does not parse as a number falls back to a substring test against
                    // the weight formatted to three decimals.
                    matchesWeight = item.Weight.ToString("N3").Contains(weightQuery);
                }
            }

            return matchesText && matchesWeight;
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
            DetailHasSupplierLabor = false;
            DetailSupplierLaborText = "";
            DetailHasNet = false;
            DetailNetAfterSupplier = 0;
            DetailNetNote = "";
            // The current items collection is emptied in place rather than replaced, and the view
            // reference is dropped.
            SelectedInvoiceItems.Clear();
            _detailsCollectionView = null;
        }

        partial void OnSelectedInvoiceChanged(InvoiceSummaryDto? value)
        {
            if (value != null)
            {
                // The load is started without being awaited; the Detail* properties update when it
                // finishes.
                _ = LoadInvoiceDetailsAsync(value.Id);
            }
            else
            {
                ClearDetails();
            }
        }

        partial void OnInlineSearchTextChanged(string value)
        {
            // Re-runs FilterInvoices over the loaded rows without querying again.
            _invoicesCollectionView?.Refresh();
        }

        partial void OnDetailSearchTextChanged(string value)
        {
            // Both detail filters feed FilterDetails, so either change refreshes the same view.
            _detailsCollectionView?.Refresh();
        }

        partial void OnWeightSearchTextChanged(string value)
        {
            _detailsCollectionView?.Refresh();
        }
    }
}
