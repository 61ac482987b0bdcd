/*
 * Handles returns against an earlier sales invoice. It looks up an invoice, lets the user pick its
 * items into a return cart, prices the refund, then sends a return command through the mediator
 * and posts a Telegram notice. The constructor starts loading bulk inventory items and the
 * 21-karat gram price without awaiting them. Every change to the cart, the mode, the discount or
 * the gram price reruns CalculateTotalsAsync, which sets TotalReturnWeight and
 * SuggestedRefundAmount. ExecuteReturnAsync reads those values, splits the refund across the items
 * and resets the screen when the return succeeds.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Domain.Entities;
using System.Threading.Tasks;

namespace ZalvoFen.Wpf.ViewModels;

public partial class ReturnsExchangeViewModel : ObservableValidator
{
    /// <summary>
    /// The mediator carries the inventory query, the invoice query and the ProcessReturnCommand.
    /// </summary>
    private readonly IMediator _mediator;
    /// <summary>
    /// The gold price service is read only once, in LoadBulkItemsAsync, to seed the 21-karat gram
    /// price.
    /// </summary>
    private readonly ZalvoFen.Wpf.Services.LocalLiveGoldPriceService _goldPriceService;
    private readonly ZalvoFen.Wpf.Services.IRegisterSessionService _registerSession;
    /// <summary>
    /// The unit of work is used only to check whether the invoice's customer has a ledger entry
    /// before a return that leaves money owed.
    /// </summary>
    private readonly ZalvoFen.Domain.Repositories.IUnitOfWork _unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.ITelegramBotService _telegramBotService;
    private readonly ZalvoFen.Application.Common.Interfaces.ICurrentUserService _currentUserService;

    /// <summary>
    /// This is the 21-karat reference price per gram, which the scrap pricing scales for the other
    /// karats. LoadBulkItemsAsync writes the backing field directly, so the first load does not run
    /// a recalculation.
    /// </summary>
    public decimal CustomPurchaseGramPrice
    {
        get => _customPurchaseGramPrice;
        set
        {
            if (_customPurchaseGramPrice != value)
            {
                OnPropertyChanging(nameof(CustomPurchaseGramPrice));
                _customPurchaseGramPrice = value;
                // The recalculation runs between the changing and changed notifications and reads
                // the new value through the getter.
                CalculateTotalsAsync(); // Trigger recalculation
                OnPropertyChanged(nameof(CustomPurchaseGramPrice));
            }
        }
    }

    /// <summary>
    /// This command copies the computed SuggestedCashRefund into AmountPaid.
    /// </summary>
    public System.Windows.Input.ICommand FillAmountPaidCommand { get; }

    [ObservableProperty]
    private ObservableCollection<ZalvoFen.Domain.Entities.GoldItem> _globalAvailableBulkItems = new();

    [ObservableProperty]
    private string _searchInvoiceNumber = string.Empty;

    [ObservableProperty]
    private InvoiceDto? _originalInvoice;

    [ObservableProperty]
    private ObservableCollection<ReturnItemViewModel> _returnCart = new();

    [ObservableProperty]
    private decimal _suggestedRefundAmount;

    /// <summary>
    /// True selects scrap pricing by weight and gram price. False selects in-stock pricing from the
    /// invoice line prices.
    /// </summary>
    [ObservableProperty]
    private bool _isScrapReturn = true;

    [ObservableProperty]
    private int _returnModeIndex;

    [ObservableProperty]
    private decimal _totalReturnWeight;

    [ObservableProperty]
    private decimal _totalDeductions;

    /// <summary>
    /// The range rule allows only non-negative values. CalculateTotalsAsync subtracts this amount
    /// from the refund and floors the result at zero.
    /// </summary>
    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "الخصم يجب أن يكون قيمة موجبة")]
    private decimal _returnDiscount;

    /// <summary>
    /// Nothing here reads this value; a successful return resets it to "IQD".
    /// </summary>
    [ObservableProperty]
    private string _returnCurrency = "IQD";

    /// <summary>
    /// Only the literals "نقدي" (cash) and "آجل" (deferred) are compared against this value.
    /// </summary>
    [ObservableProperty]
    private string _paymentMethod = "نقدي";

    [ObservableProperty]
    private decimal _amountPaid;



    private decimal _customPurchaseGramPrice;

    public ReturnsExchangeViewModel(
        IMediator mediator,
        ZalvoFen.Wpf.Services.LocalLiveGoldPriceService goldPriceService,
        ZalvoFen.Wpf.Services.IRegisterSessionService registerSession,
        ZalvoFen.Domain.Repositories.IUnitOfWork unitOfWork,
        ZalvoFen.Application.Common.Interfaces.ITelegramBotService telegramBotService,
        ZalvoFen.Application.Common.Interfaces.ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _goldPriceService = goldPriceService;
        _registerSession = registerSession;
        _unitOfWork = unitOfWork;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        FillAmountPaidCommand = new RelayCommand(() => AmountPaid = SuggestedCashRefund);
        // The load runs without being awaited. The continuation fires only when the load faults
        // and logs the inner exception message to return_error.txt, so a failed load shows nothing
        // to the user.
        _ = LoadBulkItemsAsync().ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
            {
                ZalvoFen.Wpf.Helpers.ApplicationDataPaths.AppendLog("return_error.txt", "LoadBulkItems Error: " + t.Exception.InnerException?.Message + "\n", null);
            }
        }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task LoadBulkItemsAsync()
    {
        // The query passes null filters with IncludeOnlyBulk set, so only bulk items come back.
        var allBulk = await _mediator.Send(new GetFilteredInventoryQuery(null, null, false)
            { IncludeOnlyBulk = true });
        // The existing collection is cleared and refilled rather than replaced. Cart rows that
        // were given this instance therefore see the loaded items.
        GlobalAvailableBulkItems.Clear();
        foreach (var item in allBulk)
        {
            GlobalAvailableBulkItems.Add(item);
        }
        // This reads the price for karat 21, which is the base the karat multipliers in
        // CalculateTotalsAsync scale from.
        _customPurchaseGramPrice = await _goldPriceService.GetCurrentPricePerGramAsync(21);
        OnPropertyChanged(nameof(CustomPurchaseGramPrice));
    }

    [RelayCommand]
    public async Task SearchInvoiceAsync()
    {
        // An empty search box does nothing.
        if (string.IsNullOrEmpty(SearchInvoiceNumber)) return;

        try
        {
            // The query returns at most 50 invoices from page 1. Only an invoice whose number
            // equals the text exactly is taken, so a match outside those 50 reads as not found.
            var invoices = await _mediator.Send(new GetInvoicesQuery(null, null, SearchInvoiceNumber, 1, 50));
            OriginalInvoice = invoices.FirstOrDefault(x => x.InvoiceNumber == SearchInvoiceNumber);

            if (OriginalInvoice == null)
            {
                System.Windows.MessageBox.Show("الفاتورة غير موجودة", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Clear former cart
            ReturnCart.Clear();
            // Recalculating on an empty cart sets the weight to zero and the refund to zero, minus
            // the discount floored at zero.
            CalculateTotalsAsync();
        }
        catch (Exception ex)
        {
            // Any failure shows one generic error, and the exception detail is dropped.
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public void AddToReturnCart(InvoiceItemDto item)
    {
        // An invoice line that is already marked returned is refused before it can enter the cart.
        if (item.IsReturned)
        {
            System.Windows.MessageBox.Show("هذه القطعة تم إرجاعها مسبقاً ولا يمكن إرجاعها مرة أخرى.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // A line whose Id is already in the cart is ignored without any message. Each new row
        // wraps the invoice line and receives the shared bulk item collection.
        if (!ReturnCart.Any(x => x.Id == item.Id))
        {
            ReturnCart.Add(new ReturnItemViewModel(item, GlobalAvailableBulkItems));
            CalculateTotalsAsync();
        }
    }

    [RelayCommand]
    public void RemoveFromReturnCart(ReturnItemViewModel item)
    {
        // Removing a row that is not in the cart changes nothing, but the totals are still
        // recomputed.
        ReturnCart.Remove(item);
        CalculateTotalsAsync();
    }

    /// <summary>
    /// The cash refund is the part of the amount paid that exceeds the value of goods the customer
    /// keeps, capped at the refund. For example, a remaining total of 1,000,000 with 600,000 paid
    /// and a 500,000 refund leaves 500,000 of goods. That gives 600,000 − 500,000 = 100,000 in
    /// cash. With no invoice loaded, the whole suggested refund is returned.
    /// </summary>
    public decimal SuggestedCashRefund
    {
        get
        {
            if (OriginalInvoice == null) return SuggestedRefundAmount;

            decimal returnedGrossTotal = SuggestedRefundAmount;
            decimal amountPaidOnInvoice = OriginalInvoice.AmountPaid;
            decimal remainingGrossTotal = (OriginalInvoice.ActiveGrandTotal > 0 ? OriginalInvoice.ActiveGrandTotal : OriginalInvoice.TotalAmount);
            decimal netValueOfRemainingGoods = Math.Max(0, remainingGrossTotal - returnedGrossTotal);
            decimal grossDebtAfterReturn = Math.Max(0, amountPaidOnInvoice - netValueOfRemainingGoods);

            return Math.Min(returnedGrossTotal, grossDebtAfterReturn);
        }
    }

    private void CalculateTotalsAsync()
    {
        // The total weight is summed in both modes, before the pricing branch is chosen.
        TotalReturnWeight = ReturnCart.Sum(x => x.Weight);

        if (IsScrapReturn)
        {
            decimal totalRefund = 0;
            foreach (var item in ReturnCart)
            {
                // The multipliers are 24/21, 22/21 and 18/21, so every karat is priced in
                // proportion to the 21-karat gram price. Any other karat falls back to the 21
                // price. For example, 10 g of 18-karat gold at 100,000 per gram comes to about
                // 857,142.86.
                decimal referencePricePerGram = item.Karat switch
                {
                    24 => CustomPurchaseGramPrice * 1.1428571428571428571428571429m,
                    22 => CustomPurchaseGramPrice * 1.0476190476190476190476190476m,
                    21 => CustomPurchaseGramPrice,
                    18 => CustomPurchaseGramPrice * 0.8571428571428571428571428571m,
                    _ => CustomPurchaseGramPrice
                };
                totalRefund += item.Weight * referencePricePerGram;
            }
            // The return discount is subtracted from the summed refund. The result is rounded to 2
            // decimals with midpoints away from zero and never goes below zero.
            SuggestedRefundAmount = Math.Max(0, Math.Round(totalRefund - ReturnDiscount, 2, MidpointRounding.AwayFromZero));
        }
        else
        {
            decimal totalRefund = 0;
            // With no invoice loaded, the gross is 0, so the discount scaling is skipped and every
            // line refunds its full price.
            var invoiceGross = OriginalInvoice?.TotalAmount ?? 0;
            var invoiceDiscount = OriginalInvoice?.DiscountAmount ?? 0;

            foreach (var item in ReturnCart)
            {
                decimal priceToRefund = item.TotalPrice;
                if (invoiceGross > 0 && invoiceDiscount > 0)
                {
                    // Each line is scaled by the invoice's net-to-gross ratio and rounded to a
                    // whole number, with midpoints going to even. For example, a gross of
                    // 1,000,000 with a discount of 100,000 turns a 300,000 line into 270,000. The
                    // Min keeps the result from exceeding the line price.
                    decimal pieceGross = Math.Round(item.TotalPrice * ((invoiceGross - invoiceDiscount) / invoiceGross));
                    priceToRefund = Math.Min(item.TotalPrice, pieceGross);
                }
                totalRefund += priceToRefund;
            }
            SuggestedRefundAmount = Math.Max(0, Math.Round(totalRefund - ReturnDiscount, 2, MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>
    /// The command can execute only when the current user is an admin.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task ExecuteReturnAsync()
    {
        // An empty cart or a missing invoice ends the method silently.
        if (ReturnCart.Count == 0 || OriginalInvoice == null) return;
        // When the register session check returns true, the return stops here.
        if (_registerSession.BlockIfClosed()) return;

        // A deferred payment, or paying out less than the refund, leaves a balance owed to the
        // customer. That requires a ledger entry whose CustomerName matches the invoice's exactly.
        bool willExceedDebt = PaymentMethod == "آجل" || AmountPaid < SuggestedRefundAmount;
        if (willExceedDebt)
        {
            bool customerExists = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.CustomerLedger>()
                .Query()
                .AnyAsync(l => l.CustomerName == OriginalInvoice.CustomerName);

            if (!customerExists)
            {
                System.Windows.MessageBox.Show(
                    "لا يمكن إتمام عملية المرتجع بالآجل (أو بقاء مبلغ في ذمة المحل) لزبون غير مسجل في النظام.",
                    "تنبيه: حساب الزبون غير موجود",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        // The cap is the invoice's active grand total, or TotalAmount when that is not positive,
        // and the refund may not exceed it.
        decimal grossAmountOfReturnedGoods = OriginalInvoice.ActiveGrandTotal > 0 ? OriginalInvoice.ActiveGrandTotal : OriginalInvoice.TotalAmount;

        if (SuggestedRefundAmount > grossAmountOfReturnedGoods)
        {
            System.Windows.MessageBox.Show("لا يمكن أن يكون مبلغ الإرجاع أكبر من إجمالي القطع المتبقية في الفاتورة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        decimal returnedGrossTotal = SuggestedRefundAmount;
        decimal grossAmountPaidOnInvoice = OriginalInvoice.AmountPaid;

        // For example, a total of 1,000,000 with 600,000 paid and a 500,000 refund leaves 500,000
        // of goods, a debt of 0 and a cash refund of 100,000. With only 300,000 paid, the debt is
        // 200,000 and the cash refund is 0.
        decimal netValueOfRemainingGoods = Math.Max(0, grossAmountOfReturnedGoods - returnedGrossTotal);
        decimal grossDebtAfterReturn = Math.Max(0, netValueOfRemainingGoods - grossAmountPaidOnInvoice);

        decimal calculatedCashRefund = Math.Max(0, grossAmountPaidOnInvoice - netValueOfRemainingGoods);
        calculatedCashRefund = Math.Min(returnedGrossTotal, calculatedCashRefund);

        // A cash refund above zero gets its own confirmation that money is being handed over.
        // Every other case gets a general summary. Declining either dialog ends the method before
        // any command is sent.
        if (PaymentMethod == "نقدي" && calculatedCashRefund > 0)
        {
            string confirmMessage = $"تفاصيل عملية الإرجاع:\n" +
                                    $"• إجمالي قيمة القطع المرتجعة: {returnedGrossTotal:N0} د.ع\n" +
                                    $"• قيمة البضاعة المتبقية عند الزبون: {netValueOfRemainingGoods:N0} د.ع\n" +
                                    $"• الدين المتبقي بعد الإرجاع: {grossDebtAfterReturn:N0} د.ع\n" +
                                    $"• المبلغ النقدي الواجب صرفه وإرجاعه للزبون: {calculatedCashRefund:N0} د.ع\n\n" +
                                    $"هل تقر بصرف وتسليم هذا المبلغ للزبون وإتمام الإرجاع؟";

            if (System.Windows.MessageBox.Show(confirmMessage, "تأكيد صرف استرداد نقدي", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }
        else
        {
            string confirmMessage = $"تفاصيل عملية الإرجاع:\n" +
                                    $"• إجمالي قيمة القطع المرتجعة: {returnedGrossTotal:N0} د.ع\n" +
                                    $"• قيمة البضاعة المتبقية عند الزبون: {netValueOfRemainingGoods:N0} د.ع\n" +
                                    $"• الدين المتبقي بعد الإرجاع: {grossDebtAfterReturn:N0} د.ع\n" +
                                    $"• الاسترداد النقدي: {(calculatedCashRefund > 0 ? $"{calculatedCashRefund:N0} د.ع" : "لا يوجد (تم تخفيض الدين)")}\n\n" +
                                    $"هل تريد المتابعة وتأكيد تنفيذ عملية الإرجاع؟";

            if (System.Windows.MessageBox.Show(confirmMessage, "تأكيد عملية الإرجاع", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        // In cash mode, an entered AmountPaid is capped at the calculated refund, and zero means
        // the calculated refund is used. For example, 150,000 entered against 100,000 gives
        // 100,000. Other payment methods send 0.
        decimal effectiveAmountPaid = PaymentMethod == "نقدي" ? (AmountPaid > 0 ? Math.Min(AmountPaid, calculatedCashRefund) : calculatedCashRefund) : 0m;

        try
        {
            // Calculate proportional pure debt reduction for each returned item
            decimal totalCartPrice = ReturnCart.Sum(c => c.TotalPrice);
            // The weight total is the fallback share basis for scrap returns whose line prices sum
            // to zero.
            decimal totalCartWeight = ReturnCart.Sum(c => c.Weight);
            decimal totalGross = OriginalInvoice?.TotalAmount ?? 0;
            decimal discount = OriginalInvoice?.DiscountAmount ?? 0;
            // This sums the discount-scaled line amounts with the same formula as
            // CalculateTotalsAsync, giving the in-stock refund before the return discount.
            decimal inStockTotal = ReturnCart.Sum(c => totalGross > 0 && discount > 0
                ? Math.Min(c.TotalPrice, Math.Round(c.TotalPrice * ((totalGross - discount) / totalGross)))
                : c.TotalPrice);

            var returnedItems = ReturnCart.Select(x => {
                // A scrap refund is split by each line's share of the price, for example a 900
                // refund over lines of 200 and 100 gives 600 and 300. When all prices are zero the
                // split falls back to weight, then to 0.
                decimal proportionalAmount = IsScrapReturn
                    ? (totalCartPrice > 0
                        ? SuggestedRefundAmount * (x.TotalPrice / totalCartPrice)
                        : (totalCartWeight > 0 ? SuggestedRefundAmount * (x.Weight / totalCartWeight) : 0m))
                    : x.TotalPrice;

                // Apply net price cap for in-stock returns
                if (!IsScrapReturn && totalGross > 0 && discount > 0)
                {
                    // This is the same per-line net cap that the in-stock branch of
                    // CalculateTotalsAsync applies.
                    decimal pieceGross = Math.Round(x.TotalPrice * ((totalGross - discount) / totalGross));
                    proportionalAmount = Math.Min(x.TotalPrice, pieceGross);
                }

                // Share the return discount across in-stock items so they add up to SuggestedRefundAmount.
                if (!IsScrapReturn && ReturnDiscount > 0 && inStockTotal > 0)
                {
                    // Rescaling makes the lines sum to SuggestedRefundAmount. For example, an
                    // in-stock total of 1,000,000 with a 50,000 return discount gives 950,000, so
                    // a 400,000 line becomes 380,000.
                    proportionalAmount = SuggestedRefundAmount * (proportionalAmount / inStockTotal);
                }

                // A bulk item id is attached only when the row is marked for bulk and a bulk item
                // is selected.
                return new ReturnedItemInfo(
                    x.Id,
                    IsScrapReturn,
                    proportionalAmount,
                    (x.IsAddToBulk && x.SelectedBulkItem != null) ? x.SelectedBulkItem.Id : null,
                    x.PiecesCount,
                    x.Weight
                );
            }).ToList();

            // The return number is today's date plus a random value from 1000 to 9998, because the
            // upper bound of Next is exclusive. The last argument is true for in-stock returns.
            var command = new ProcessReturnCommand(
                OriginalInvoice.Id,
                $"RET-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}",
                returnedItems,
                SuggestedRefundAmount,
                OriginalInvoice.CustomerName,
                PaymentMethod,
                effectiveAmountPaid,
                !IsScrapReturn
            );

            // The handler's result is shown to the user as the return receipt number.
            var receiptNumber = await _mediator.Send(command);

            // Send Telegram notification
            string returnTypeStr = IsScrapReturn ? "إرجاع على هيئة كسر" : "استرجاع كامل";
            string tgMessage = $"♻️ <b>عملية استرجاع جديدة</b>\n" +
                               $"رقم الفاتورة الأصلية: <b>{OriginalInvoice.InvoiceNumber}</b>\n" +
                               $"الزبون: <b>{OriginalInvoice.CustomerName}</b>\n" +
                               $"نوع الإرجاع: {returnTypeStr}\n" +
                               $"المبلغ المقدر: <code>{SuggestedRefundAmount:N0} د.ع</code>\n" +
                               $"المبلغ المدفوع: <code>{effectiveAmountPaid:N0} د.ع</code>";
            // The notice is awaited after the return command, inside the same try block.
            await _telegramBotService.SendMessageAsync(tgMessage);

            System.Windows.MessageBox.Show("تمت عملية الإرجاع بنجاح.\nرقم سند الإرجاع: " + receiptNumber, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Clearing the invoice and payment fields readies the screen for the next search.
            ReturnCart.Clear();
            OriginalInvoice = null;
            AmountPaid = 0;
            ReturnCurrency = "IQD";
        }
        catch (Exception ex)
        {
            // As in the search, any exception shows only the generic error message.
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    /// <summary>
    /// Switching between scrap and in-stock pricing reprices the whole cart.
    /// </summary>
    partial void OnIsScrapReturnChanged(bool value)
    {
        CalculateTotalsAsync();
    }

    partial void OnReturnModeIndexChanged(int value)
    {
        // Index 0 means scrap and any other index means in-stock. A real change to IsScrapReturn
        // already recalculates through its own hook, so the next line recalculates again.
        IsScrapReturn = (value == 0);
        CalculateTotalsAsync();
    }

    /// <summary>
    /// A new discount is applied straight to the suggested refund.
    /// </summary>
    partial void OnReturnDiscountChanged(decimal value)
    {
        CalculateTotalsAsync();
    }
}
