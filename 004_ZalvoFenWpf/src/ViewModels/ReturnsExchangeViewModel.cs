/*
 * Drives a WPF screen that returns pieces from an existing sales invoice. An invoice is looked up
 * by number through the mediator, and its items are placed in a cart of ReturnItemViewModel
 * wrappers. Changes to the cart, the return mode, the return discount or the custom gram price
 * rerun CalculateTotals, which sets SuggestedRefundAmount. ExecuteReturnAsync checks the
 * settlement, asks for confirmation and splits the total across the pieces. It then sends
 * ProcessReturnCommand, optionally posts a Telegram notification and resets the screen. The bulk
 * inventory list and the 21-karat gram price load in the background from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class ReturnsExchangeViewModel : ObservableValidator
{
    private readonly IMediator _mediator;
    private readonly LocalLiveGoldPriceService _goldPriceService;
    private readonly IRegisterSessionService _registerSession;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// May be null; in that case the notification step after a successful return is skipped.
    /// </summary>
    private readonly ITelegramBotService? _telegramBotService;
    private readonly ICurrentUserService _currentUserService;
    
    [ObservableProperty]
    private InvoiceDto? _originalInvoice;
    [ObservableProperty]
    private decimal _suggestedRefundAmount;

    [ObservableProperty]
    private int _returnModeIndex = 0; // 0 IsScrap, 1 Full refund
    [ObservableProperty]
    private decimal _totalReturnWeight;
    [ObservableProperty]
    private decimal _totalDeductions;
    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "الخصم يجب أن يكون قيمة موجبة")]
    private decimal _returnDiscount;

    [ObservableProperty]
    private ObservableCollection<GoldItem> _globalAvailableBulkItems = new();

    [ObservableProperty]
    private string _searchInvoiceNumber = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ReturnItemViewModel> _returnCart = new();

    [ObservableProperty]
    private bool _isScrapReturn = true;

    [ObservableProperty]
    private string _returnCurrency = "IQD";

    [ObservableProperty]
    private string _paymentMethod = "نقدي";

    [ObservableProperty]
    private decimal _amountPaid;

    /// <summary>
    /// Backing field for a hand-written property, so that a user edit reruns CalculateTotals.
    /// LoadBulkItemsAsync writes this field directly and does not recalculate.
    /// </summary>
    private decimal _customPurchaseGramPrice;
    public decimal CustomPurchaseGramPrice
    {
        get => _customPurchaseGramPrice;
        set
        {
            if (_customPurchaseGramPrice != value)
            {
                OnPropertyChanging();
                _customPurchaseGramPrice = value;
                // Totals are recalculated before OnPropertyChanged, so listeners of this property
                // already see the new refund values.
                CalculateTotals();
                OnPropertyChanged();
            }
        }
    }

    public ICommand FillAmountPaidCommand { get; }

    public ReturnsExchangeViewModel(IMediator mediator, LocalLiveGoldPriceService goldPriceService, IRegisterSessionService registerSession, IUnitOfWork unitOfWork, ITelegramBotService? telegramBotService, ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _goldPriceService = goldPriceService;
        _registerSession = registerSession;
        _unitOfWork = unitOfWork;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;

        // Copies the computed cash refund into AmountPaid. SuggestedCashRefund raises no change
        // notification, so it is read fresh at the moment the command runs.
        FillAmountPaidCommand = new RelayCommand(() => AmountPaid = SuggestedCashRefund);

        // Fire-and-forget: the view model is usable before the bulk list and price arrive. The
        // continuation runs only on failure and logs the inner exception message.
        _ = LoadBulkItemsAsync().ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
            {
                Helpers.ApplicationDataPaths.AppendLog("return_error.txt", $"LoadBulkItems Error: {t.Exception.InnerException?.Message}\n");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task LoadBulkItemsAsync()
    {
        var items = await _mediator.Send(new GetFilteredInventoryQuery(null, null, false) { IncludeOnlyBulk = true });
        // Cleared and refilled in place rather than replaced, because cart items created earlier
        // hold a reference to this same collection.
        GlobalAvailableBulkItems.Clear();
        foreach (var item in items) GlobalAvailableBulkItems.Add(item);
        
        // تحديث سعر غرام الكسر المخصص
        _customPurchaseGramPrice = await _goldPriceService.GetCurrentPricePerGramAsync(21);
        // Only a change notification is raised here, so existing totals stay on the old price
        // until the next recalculation.
        OnPropertyChanged(nameof(CustomPurchaseGramPrice));
    }

    [RelayCommand]
    public async Task SearchInvoiceAsync()
    {
        // Only null or empty input is skipped; whitespace still reaches the query.
        if (string.IsNullOrEmpty(SearchInvoiceNumber)) return;

        try
        {
            var query = new GetInvoicesQuery(null, null, SearchInvoiceNumber, 1, 50);
            var invoices = await _mediator.Send(query);
            
            // The query can return several invoices, so only an exact number match is taken.
            // Anything else leaves OriginalInvoice null.
            OriginalInvoice = invoices.FirstOrDefault(x => x.InvoiceNumber == SearchInvoiceNumber);

            if (OriginalInvoice == null)
            {
                System.Windows.MessageBox.Show("الفاتورة غير موجودة", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A newly found invoice starts with an empty cart, so pieces from a previous invoice
            // can't be returned against it.
            ReturnCart.Clear();
            CalculateTotals();
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public void AddToReturnCart(InvoiceItemDto item)
    {
        if (item.IsReturned)
        {
            System.Windows.MessageBox.Show("هذه القطعة تم إرجاعها مسبقاً ولا يمكن إرجاعها مرة أخرى.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Adding a piece that is already in the cart is silently ignored.
        if (!ReturnCart.Any(x => x.Id == item.Id))
        {
            var returnItem = new ReturnItemViewModel(item, GlobalAvailableBulkItems);
            ReturnCart.Add(returnItem);
            CalculateTotals();
        }
    }

    [RelayCommand]
    public void RemoveFromReturnCart(ReturnItemViewModel item)
    {
        ReturnCart.Remove(item);
        CalculateTotals();
    }

    /// <summary>
    /// Cash owed back is the part of the amount already paid that exceeds the goods the customer
    /// keeps, capped at the return value. Example: total 1,000,000, paid 900,000 and return 300,000
    /// leave 700,000. The loss is then 200,000, so 200,000 is refunded in cash. With 600,000 paid
    /// the result is 0, and the return only reduces the debt.
    /// </summary>
    public decimal SuggestedCashRefund
    {
        get
        {
            if (OriginalInvoice == null) return SuggestedRefundAmount;

            decimal calculatedReturnTotal = SuggestedRefundAmount;
            decimal paidAmount = OriginalInvoice.AmountPaid;
            // ActiveGrandTotal is used when positive, otherwise TotalAmount. ExecuteReturnAsync
            // picks its gross the same way.
            decimal currentInvoiceTotal = OriginalInvoice.ActiveGrandTotal > 0 ? OriginalInvoice.ActiveGrandTotal : OriginalInvoice.TotalAmount;
            
            decimal remainingGoldValueAfterReturn = Math.Max(0, currentInvoiceTotal - calculatedReturnTotal);
            decimal transactionLoss = Math.Max(0, paidAmount - remainingGoldValueAfterReturn);
            
            decimal possibleRepayment = Math.Min(calculatedReturnTotal, transactionLoss);
            
            return possibleRepayment;
        }
    }

    /// <summary>
    /// Scrap mode prices the pieces by weight and karat at the custom gram price. Full mode uses
    /// each piece's original price, reduced by the invoice discount in proportion. Both modes then
    /// subtract ReturnDiscount, clamp at zero, round to 2 decimals and pass the result through
    /// RoundRefund.
    /// </summary>
    private void CalculateTotals()
    {
        TotalReturnWeight = ReturnCart.Sum(x => x.Weight);
        
        if (IsScrapReturn)
        {
            // الحساب حسب الوزن والسعر المخصص
            decimal sum = 0;
            foreach (var item in ReturnCart)
            {
                // Karats are scaled from the 21-karat price. Example: 10 g of 18K at 100,000 per
                // gram gives a rate of 85,714.2857…, so the piece adds 857,142.857… to the sum.
                // Any unlisted karat is priced as 21.
                decimal rate = item.Karat switch
                {
                    24 => CustomPurchaseGramPrice * (24m / 21m),
                    22 => CustomPurchaseGramPrice * (22m / 21m),
                    21 => CustomPurchaseGramPrice,
                    18 => CustomPurchaseGramPrice * (18m / 21m),
                    _ => CustomPurchaseGramPrice
                };
                sum += item.Weight * rate;
            }
            SuggestedRefundAmount = RoundRefund(Math.Max(0, Math.Round(sum - ReturnDiscount, 2, MidpointRounding.AwayFromZero)));
        }
        else
        {
            // الحساب حسب قيمة القطعة الأصلية مع مراعاة خصم الفاتورة (نسبياً)
            decimal gross = OriginalInvoice?.TotalAmount ?? 0;
            decimal totalDiscount = OriginalInvoice?.DiscountAmount ?? 0;
            
            // حساب مجموع قيم الصنف المرتجعة بعد تطبيق خصم الفاتورة النسبي
            decimal adjustedItemsSum = 0;
            foreach (var item in ReturnCart)
            {
                decimal adjustedPrice = item.TotalPrice;
                // No ratio is applied when the invoice has no positive total or no discount.
                if (gross > 0 && totalDiscount > 0)
                {
                    // Example: a gross of 1,000,000 and a discount of 100,000 give a ratio of 0.9,
                    // so a 250,000 piece counts as 225,000. Math.Round rounds to a whole number,
                    // and Math.Min keeps the result from exceeding the original price.
                    decimal netRatio = (gross - totalDiscount) / gross;
                    adjustedPrice = Math.Round(item.TotalPrice * netRatio);
                    adjustedPrice = Math.Min(item.TotalPrice, adjustedPrice);
                }
                adjustedItemsSum += adjustedPrice;
            }
            
            SuggestedRefundAmount = RoundRefund(Math.Max(0, Math.Round(adjustedItemsSum - ReturnDiscount, 2, MidpointRounding.AwayFromZero)));
        }
    }

    /// <summary>
    /// Runs only when the current user is an admin, through CanExecuteAdmin.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task ExecuteReturnAsync()
    {
        if (ReturnCart.Count == 0 || OriginalInvoice == null) return;
        if (_registerSession.BlockIfClosed()) return;

        // A settlement leaves money owed when the method is deferred, or when a cash amount is
        // entered below the computed cash refund. Either case requires a ledger entry for the
        // customer.
        bool isAnySettlementTypeDebt = (PaymentMethod == "آجل" || (AmountPaid > 0 && AmountPaid < SuggestedCashRefund));
        if (isAnySettlementTypeDebt)
        {
            // Matches a CustomerLedger row by exact customer name.
            bool isCustomerRegistered = await _unitOfWork.Repository<CustomerLedger>().Query()
                .AnyAsync(l => l.CustomerName == OriginalInvoice.CustomerName);

            if (!isCustomerRegistered)
            {
                System.Windows.MessageBox.Show(
                    "لا يمكن إتمام عملية المرتجع بالآجل (أو بقاء مبلغ في ذمة المحل) لزبون غير مسجل في النظام.", 
                    "تنبيه: حساب الزبون غير موجود", 
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        decimal gross = OriginalInvoice.ActiveGrandTotal > 0 ? OriginalInvoice.ActiveGrandTotal : OriginalInvoice.TotalAmount;
        
        // Blocks a refund larger than the remaining invoice value chosen just above.
        if (SuggestedRefundAmount > gross)
        {
            System.Windows.MessageBox.Show(
                "لا يمكن أن يكون مبلغ الإرجاع أكبر من إجمالي القطع المتبقية في الفاتورة.", 
                "تنبيه", 
                System.Windows.MessageBoxButton.OK, 
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        decimal returnTotal = SuggestedRefundAmount;
        decimal paidAmount = OriginalInvoice.AmountPaid;
        
        // Same arithmetic as SuggestedCashRefund, plus the debt still open afterwards. Example:
        // gross 1,000,000, paid 400,000 and return 300,000 leave 700,000. Debt remains at 300,000,
        // and the cash refund is 0.
        decimal finalRemaining = Math.Max(0, gross - returnTotal);
        decimal newDebtRemaining = Math.Max(0, finalRemaining - paidAmount);
        
        decimal cashRefundAmount = Math.Max(0, paidAmount - finalRemaining);
        cashRefundAmount = Math.Min(returnTotal, cashRefundAmount);

        string confirmationMessage;
        // A cash-specific confirmation is shown only for the cash method with a positive refund;
        // otherwise a general confirmation is shown. In both cases, any answer but Yes aborts
        // without changes.
        if (PaymentMethod == "نقدي" && cashRefundAmount > 0)
        {
            confirmationMessage = $"تفاصيل عملية الإرجاع:\n" +
                                 $"• إجمالي قيمة القطع المرتجعة: {returnTotal:N0} د.ع\n" +
                                 $"• قيمة البضاعة المتبقية عند الزبون: {finalRemaining:N0} د.ع\n" +
                                 $"• الدين المتبقي بعد الإرجاع: {newDebtRemaining:N0} د.ع\n" +
                                 $"• المبلغ النقدي الواجب صرفه وإرجاعه للزبون: {cashRefundAmount:N0} د.ع\n\n" +
                                 $"هل تقر بصرف وتسليم هذا المبلغ للزبون وإتمام الإرجاع؟";

            var result = System.Windows.MessageBox.Show(
                confirmationMessage,
                "تأكيد صرف استرداد نقدي",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes)
                return;
        }
        else
        {
            confirmationMessage = $"تفاصيل عملية الإرجاع:\n" +
                                 $"• إجمالي قيمة القطع المرتجعة: {returnTotal:N0} د.ع\n" +
                                 $"• قيمة البضاعة المتبقية عند الزبون: {finalRemaining:N0} د.ع\n" +
                                 $"• الدين المتبقي بعد الإرجاع: {newDebtRemaining:N0} د.ع\n" +
                                 $"• الاسترداد النقدي: {(cashRefundAmount > 0 ? $"{cashRefundAmount:N0} د.ع" : "لا يوجد (تم تخفيض الدين)")}\n\n" +
                                 $"هل تريد المتابعة وتأكيد تنفيذ عملية الإرجاع؟";

            var result = System.Windows.MessageBox.Show(
                confirmationMessage,
                "تأكيد عملية الإرجاع",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // Only the cash method pays out. An entered amount is capped at the computed cash refund,
        // and zero means paying the full computed refund.
        decimal effectiveAmountPaid = 0;
        if (PaymentMethod == "نقدي")
        {
            effectiveAmountPaid = AmountPaid > 0 
                ? Math.Min(AmountPaid, cashRefundAmount) 
                : cashRefundAmount;
        }

        try
        {
            decimal totalCartPrice = ReturnCart.Sum(c => c.TotalPrice);
            decimal totalCartWeight = ReturnCart.Sum(c => c.Weight);
            decimal totalGross = OriginalInvoice?.TotalAmount ?? 0;
            decimal discount = OriginalInvoice?.DiscountAmount ?? 0;

            // In scrap mode the confirmed total is split across pieces by original price, then by
            // weight if all prices are zero, else zero. Full mode applies the same discount ratio
            // as CalculateTotals, and a ReturnDiscount is shared across the pieces by value.
            var items = ReturnCart.Select(x => {
                decimal itemRefund = !IsScrapReturn
                    ? x.TotalPrice
                    : (totalCartPrice > 0 ? SuggestedRefundAmount * (x.TotalPrice / totalCartPrice) 
                       : (totalCartWeight > 0 ? SuggestedRefundAmount * (x.Weight / totalCartWeight) : 0));

                if (!IsScrapReturn && totalGross > 0 && discount > 0)
                {
                    decimal netValue = totalGross - discount;
                    decimal adjustedPrice = Math.Round(x.TotalPrice * (netValue / totalGross));
                    itemRefund = Math.Min(x.TotalPrice, adjustedPrice);
                }

                // A bulk target id is sent only when the piece is marked to be added to bulk;
                // otherwise null is sent.
                return new ReturnedItemInfo(
                    x.Id, 
                    IsScrapReturn,
                    itemRefund,
                    x.IsAddToBulk ? x.SelectedBulkItem?.Id : null,
                    x.PiecesCount,
                    x.Weight
                );
            }).ToList();

            // In full mode the per-piece values so far ignore ReturnDiscount. They are rescaled
            // here so that they sum to SuggestedRefundAmount. Example: pieces of 225,000 and
            // 75,000 with a total of 290,000 become 217,500 and 72,500.
            decimal inStockTotal = items.Sum(i => i.RefundAmount);
            if (!IsScrapReturn && ReturnDiscount > 0 && inStockTotal > 0)
                items = items.Select(i => i with { RefundAmount = SuggestedRefundAmount * (i.RefundAmount / inStockTotal) }).ToList();

            // مطابقة مجموع تفاصيل الأصناف مع الإجمالي النهائي المعروض للتلافي أي ضياع من العملة
            items = MatchItemRefundsToTotal(items, SuggestedRefundAmount);

            // The receipt number combines today's date with a random number from 1000 to 9999. The
            // last argument is true for full mode.
            var receiptNumber = await _mediator.Send(new ProcessReturnCommand(
                OriginalInvoice!.Id,
                $"RET-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}",
                items,
                SuggestedRefundAmount,
                OriginalInvoice!.CustomerName,
                PaymentMethod,
                effectiveAmountPaid,
                !IsScrapReturn
            ));

            string returnType = IsScrapReturn ? "إرجاع على هيئة كسر" : "استرجاع كامل";
            string message = $"♻️ <b>عملية استرجاع جديدة</b>\n" +
                             $"رقم الفاتورة الأصلية: <b>{OriginalInvoice!.InvoiceNumber}</b>\n" +
                             $"الزبون: <b>{OriginalInvoice.CustomerName}</b>\n" +
                             $"نوع الإرجاع: {returnType}\n" +
                             $"المبلغ المقدر: <code>{SuggestedRefundAmount:N0} د.ع</code>\n" +
                             $"المبلغ المدفوع: <code>{effectiveAmountPaid:N0} د.ع</code>";
            // A failed notification is only logged; the return has already been processed and the
            // success message still appears.
            if (_telegramBotService != null)
            {
                try
                {
                    await _telegramBotService.SendMessageAsync(message);
                }
                catch (Exception ex)
                {
                    Helpers.ApplicationDataPaths.AppendLog("return_error.txt", $"Return notification Error: {ex.Message}\n");
                }
            }

            System.Windows.MessageBox.Show($"تمت عملية الإرجاع بنجاح.\nرقم سند الإرجاع: {receiptNumber}", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Reset happens only after success, so after a failure the cart and invoice stay
            // loaded for another attempt.
            ReturnCart.Clear();
            OriginalInvoice = null;
            AmountPaid = 0;
            ReturnCurrency = "IQD";
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    partial void OnIsScrapReturnChanged(bool value)
    {
        CalculateTotals();
    }

    partial void OnReturnModeIndexChanged(int value)
    {
        // When IsScrapReturn actually changes, OnIsScrapReturnChanged also recalculates. Totals
        // may therefore be computed twice, with the same result.
        IsScrapReturn = (value == 0);
        CalculateTotals();
    }
    
    partial void OnReturnDiscountChanged(decimal value)
    {
        CalculateTotals();
    }

    /// <summary>
    /// Rounds a refund to a clean IQD cash value and caps it at the invoice's
    /// remaining value, so a return refund can't drift a few fils above total
    /// remaining.
    /// </summary>
    private decimal RoundRefund(decimal exact)
    {
        decimal rounded = ZalvoFen.Domain.Common.GoldHelper.RoundToIqdCash(exact);
        // With no invoice, or a non-positive ActiveGrandTotal, the cap is skipped and the rounded
        // value is returned as is.
        decimal remainingCap = OriginalInvoice?.ActiveGrandTotal ?? 0;
        return (remainingCap > 0 && rounded > remainingCap) ? remainingCap : rounded;
    }

    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    /// <summary>
    /// Ensures the sum of per-item refunds matches the confirmed return total exactly.
    /// Any residual rounding difference is absorbed by the last item to prevent value loss.
    /// </summary>
    public static List<ZalvoFen.Application.Features.Sales.ReturnedItemInfo> MatchItemRefundsToTotal(
        List<ZalvoFen.Application.Features.Sales.ReturnedItemInfo> items, decimal total)
    {
        if (items.Count == 0) return items;
        // Example: a total of 290,000 with pieces of 217,500.4 and 72,499.5 gives a difference of
        // 0.1, which is added to the last piece.
        decimal diff = total - items.Sum(x => x.RefundAmount);
        if (diff == 0) return items;

        var last = items[items.Count - 1];
        // If absorbing the difference would make the last refund negative, the list is returned
        // unchanged and its sum stays different from the total.
        if (last.RefundAmount + diff < 0) return items;

        // The list is modified in place and also returned, so the caller's list reference sees the
        // change.
        items[items.Count - 1] = last with { RefundAmount = last.RefundAmount + diff };
        return items;
    }
}
