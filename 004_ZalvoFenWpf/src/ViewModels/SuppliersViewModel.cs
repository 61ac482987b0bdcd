/*
 * Keeps the supplier list and a shared name/phone/address form, reloading the list through the
 * mediator after every change so the shown balances stay current. Admin-gated commands send
 * create, update, delete and balance-settlement requests. Payment and ledger work happen in modal
 * dialogs, and the list is reloaded once each dialog closes. All three settlement commands read
 * the same amount, currency, karat and notes fields and run through SettleAsync, which clears the
 * amount and notes only when the request succeeds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Suppliers.Commands;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// شاشة الموردين: عرض الموردين وأرصدتهم، إضافة وتعديل وحذف مورد، حركة المورد، تسديد دفعة،
/// وتسوية رصيد المورد المحدد (تسكير الدولار بالدينار، سماح، تسكير بالذهب).
/// </summary>
public partial class SuppliersViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    /// <summary>
    /// Only handed on to the ledger view model; this class never uses it directly.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Only handed on to the payment dialog's view model, which does the printing.
    /// </summary>
    private readonly ISupplierPrintService _printService;

    /// <summary>
    /// Cleared and refilled in place on each load, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<SupplierDto> Suppliers { get; } = new();

    [ObservableProperty] private SupplierDto? _selectedSupplier;

    // بيانات المورد: تُملأ من المورد المحدد للتعديل، وتُستعمل كما هي لإضافة مورد جديد.
    [ObservableProperty] private string _supplierName = string.Empty;
    [ObservableProperty] private string _supplierPhone = string.Empty;
    [ObservableProperty] private string _supplierAddress = string.Empty;

    // تسوية رصيد المورد المحدد
    public List<string> Currencies { get; } = new() { "IQD", "USD", "ذهب" };
    /// <summary>
    /// The chosen karat is sent together with GoldHelper.GetPurity of that karat.
    /// </summary>
    public List<int> Karats { get; } = new() { 24, 22, 21, 18 };
    [ObservableProperty] private decimal _settlementAmount;
    /// <summary>
    /// Compared as literal strings in the settlement methods, so it must match an entry of
    /// Currencies exactly.
    /// </summary>
    [ObservableProperty] private string _settlementCurrency = "IQD";
    /// <summary>
    /// Filled from system settings only while it is zero or less, so a rate the user types is kept
    /// across reloads.
    /// </summary>
    [ObservableProperty] private decimal _exchangeRate;
    /// <summary>
    /// Never loaded from settings; the user types it, and only the settle-to-gold command sends it.
    /// </summary>
    [ObservableProperty] private decimal _goldPricePerGram;
    [ObservableProperty] private int _settlementKarat = 21;
    [ObservableProperty] private string _settlementNotes = string.Empty;

    public SuppliersViewModel(
        IMediator mediator,
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUserService,
        ISupplierPrintService printService)
    {
        _mediator = mediator;
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _printService = printService;
        // The load is started but not awaited; errors are shown by the load itself.
        LoadSuppliersCommand.Execute(null);
    }

    /// <summary>
    /// Every change to suppliers or their balances needs admin, as the handlers require it.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    partial void OnSelectedSupplierChanged(SupplierDto? value)
    {
        // Clearing the selection leaves the form fields as they were, so add and delete empty them
        // themselves.
        if (value == null) return;
        SupplierName = value.Name;
        // A null phone or address becomes empty so that the later Trim calls have a string to work
        // on.
        SupplierPhone = value.Phone ?? string.Empty;
        SupplierAddress = value.Address ?? string.Empty;
    }

    [RelayCommand]
    private async Task LoadSuppliersAsync()
    {
        try
        {
            // The Id is captured before the collection is cleared, so the supplier can be found
            // again among the new DTOs.
            var selectedId = SelectedSupplier?.Id;
            var suppliers = await _mediator.Send(new GetAllSuppliersQuery());
            Suppliers.Clear();
            foreach (var s in suppliers) Suppliers.Add(s);
            // The reload replaces every DTO, so the selection is picked again by Id to show the
            // new balances.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == selectedId);

            // For example, if the user typed 1480 and the list reloads after a settlement, 1480
            // stays and settings are not read again.
            if (ExchangeRate <= 0)
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                ExchangeRate = settings.UsdToIqdRate;
            }
        }
        catch (Exception ex)
        {
            // The context string tells the shared error formatter which operation failed.
            MessageBox.Show(UserErrorMessages.From(ex, "Suppliers.Load"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task AddSupplierAsync()
    {
        // An empty or whitespace-only name is refused; the values that pass are sent trimmed.
        if (string.IsNullOrWhiteSpace(SupplierName))
        {
            MessageBox.Show("يرجى إدخال اسم المورد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _mediator.Send(new CreateSupplierCommand(SupplierName.Trim(), SupplierPhone.Trim(), SupplierAddress.Trim()));
            MessageBox.Show("تمت إضافة المورد بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            // The selection and fields are reset explicitly because setting the selection to null
            // does not clear the form.
            SelectedSupplier = null;
            SupplierName = string.Empty;
            SupplierPhone = string.Empty;
            SupplierAddress = string.Empty;
            // LoadSuppliersAsync catches and shows its own errors, so a failed reload does not
            // reach this catch.
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Suppliers.Add"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task EditSupplierAsync()
    {
        // Edit sends whatever is in the form, which the selection filled and the user may have
        // changed.
        if (!IsSupplierSelected()) return;
        if (string.IsNullOrWhiteSpace(SupplierName))
        {
            MessageBox.Show("يرجى إدخال اسم المورد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _mediator.Send(new UpdateSupplierCommand(SelectedSupplier.Id, SupplierName.Trim(), SupplierPhone.Trim(), SupplierAddress.Trim()));
            MessageBox.Show("تم تعديل بيانات المورد بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Suppliers.Edit"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task DeleteSupplierAsync()
    {
        if (!IsSupplierSelected()) return;

        // Deleting removes the supplier's purchase invoices and every entry that names him.
        var answer = MessageBox.Show(
            $"سيتم حذف المورد {SelectedSupplier.Name} مع فواتير مشترياته وكل قيوده.\n\nهل تريد المتابعة؟",
            "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the box, cancels the delete.
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            await _mediator.Send(new DeleteSupplierCommand(SelectedSupplier.Id));
            MessageBox.Show("تم حذف المورد.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            // Cleared as after an add, so the form does not keep the deleted supplier's details.
            SelectedSupplier = null;
            SupplierName = string.Empty;
            SupplierPhone = string.Empty;
            SupplierAddress = string.Empty;
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Suppliers.Delete"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task OpenLedgerAsync()
    {
        if (!IsSupplierSelected()) return;

        // ShowDialog blocks until the modal ledger window closes, so the reload below runs only
        // afterwards.
        var dialog = new SupplierLedgerDialog(new SupplierLedgerViewModel(SelectedSupplier, _mediator, _unitOfWork))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
        // Movements may have been edited from the ledger, so the balances are read again.
        await LoadSuppliersAsync();
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task PaySupplierAsync()
    {
        if (!IsSupplierSelected()) return;

        // Checking the amount, sending the payment and printing all happen inside the dialog's
        // view model.
        var dialog = new SupplierPaymentDialog(new SupplierPaymentViewModel(SelectedSupplier, _mediator, _printService))
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        dialog.ShowDialog();
        // The reload runs whether the dialog paid or was cancelled.
        await LoadSuppliersAsync();
    }

    /// <summary>
    /// تسكير عملة: ينقل المبلغ المدخل بالدولار من رصيد المورد بالدولار إلى رصيده بالدينار بسعر الصرف.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task ConvertCurrencyAsync()
    {
        if (!CanSettle()) return;
        // Only a USD amount can be moved. The exchange rate sent is the current field value, which
        // comes from settings or from the user.
        if (SettlementCurrency != "USD")
        {
            MessageBox.Show("تسكير العملة يكون لمبلغ بالدولار؛ اختر العملة USD.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The lambda returns the success text, and SettleAsync shows it.
        await SettleAsync("Suppliers.ConvertCurrency", async () =>
        {
            await _mediator.Send(new ConvertSupplierCurrencyCommand(SelectedSupplier!.Id, SettlementAmount, ExchangeRate, SettlementNotes));
            return "تم تسكير المبلغ من رصيد الدولار إلى رصيد الدينار.";
        });
    }

    /// <summary>
    /// سماح (إسقاط) مبلغ من رصيد المورد بالعملة المختارة، أو وزن ذهب بالعيار المختار.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task WaiveAmountAsync()
    {
        if (!CanSettle()) return;

        // Only one of the three amounts is non-zero. For example, currency "USD" with amount 250
        // sends iqd 0, usd 250 and gold 0.
        decimal iqd = SettlementCurrency == "IQD" ? SettlementAmount : 0m;
        decimal usd = SettlementCurrency == "USD" ? SettlementAmount : 0m;
        decimal gold = SettlementCurrency == "ذهب" ? SettlementAmount : 0m;
        await SettleAsync("Suppliers.Waive", async () =>
        {
            await _mediator.Send(new WaiveSupplierAmountCommand(
                SelectedSupplier!.Id, iqd, usd, gold, SettlementKarat, GoldHelper.GetPurity(SettlementKarat), SettlementNotes));
            return "تم تسجيل السماح للمورد.";
        });
    }

    /// <summary>
    /// تسكير بالذهب: يُغلق المبلغ النقدي من رصيد المورد بوزن ذهب بسعر الغرام المدخل.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task SettleToGoldAsync()
    {
        if (!CanSettle()) return;
        // Gold is refused, so the currency string sent is "IQD" or "USD".
        if (SettlementCurrency == "ذهب")
        {
            MessageBox.Show("التسكير بالذهب يكون لمبلغ بالدينار أو بالدولار.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await SettleAsync("Suppliers.SettleToGold", async () =>
        {
            // The handler returns the grams of gold used, and the second tuple value is ignored.
            var (grams, _) = await _mediator.Send(new SettleSupplierToGoldCommand(
                SelectedSupplier!.Id, SettlementCurrency, SettlementAmount, GoldPricePerGram,
                SettlementKarat, GoldHelper.GetPurity(SettlementKarat)));
            // N3 shows the weight with three decimals, so 1.5 grams reads as 1.500.
            return $"تم تسكير المبلغ بـ {grams:N3} غ عيار {SettlementKarat}.";
        });
    }

    /// <summary>
    /// False, once the user has been told, when no supplier is selected.
    /// </summary>
    private bool IsSupplierSelected()
    {
        // The callers rely on this check before they use SelectedSupplier.Id with a null-forgiving
        // or plain access.
        if (SelectedSupplier != null) return true;
        MessageBox.Show("يرجى اختيار مورد أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private bool CanSettle()
    {
        if (!IsSupplierSelected()) return false;
        // Zero and negative amounts are both refused before any request is sent.
        if (SettlementAmount <= 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends one settlement and shows the message it returns, then clears the amount and notes and
    /// reloads the balances; a refused settlement keeps what was typed.
    /// </summary>
    private async Task SettleAsync(string context, Func<Task<string>> send)
    {
        try
        {
            // The send delegate runs here, inside the try, so a refused settlement is shown with
            // its context.
            var message = await send();
            MessageBox.Show(message, "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            // Currency, karat, rate and gold price are kept, so a similar settlement can follow
            // right away.
            SettlementAmount = 0m;
            SettlementNotes = string.Empty;
            // The reload brings in the balances changed by the settlement.
            await LoadSuppliersAsync();
        }
        catch (Exception ex)
        {
            // On failure nothing is cleared, and the typed amount and notes remain.
            MessageBox.Show(UserErrorMessages.From(ex, context), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
