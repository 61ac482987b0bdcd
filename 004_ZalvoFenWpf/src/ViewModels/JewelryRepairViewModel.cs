/*
 * Manages jewelry repair orders for a screen: it lists stored orders, filters them by search text,
 * creates new intake orders and closes orders on delivery. Creating and delivering first check the
 * register session, then post money and gold-custody entries through the accounting engine. After
 * that they persist through the unit of work, optionally print a receipt using store settings
 * fetched via the mediator, and reload the list. Both commands can run only when the current user
 * is an admin. The form fields are bound properties that creation reads and then resets to their
 * defaults.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels;

public partial class JewelryRepairViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRegisterSessionService _registerSession;
    private readonly IMediator _mediator;
    private readonly IPrintService _printService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAccountingEngine _accountingEngine;

    [ObservableProperty]
    private ObservableCollection<JewelryRepairOrder> _repairOrders = new();

    [ObservableProperty]
    private JewelryRepairOrder? _selectedOrder;

    // --- خصائص البحث ---
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Each change to the search text starts a new reload of the list, and the returned task is not
    /// awaited.
    /// </summary>
    partial void OnSearchTextChanged(string value) => LoadOrdersAsync();

    // --- حقول إنشاء الطلب ---
    [ObservableProperty]
    private string _customerName = string.Empty;

    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private string _itemType = "محبس";

    [ObservableProperty]
    private string _problemDescription = string.Empty;

    [ObservableProperty]
    private decimal _weight;
    
    [ObservableProperty]
    private int _karat = 21;

    [ObservableProperty]
    private decimal _expectedCost;

    [ObservableProperty]
    private decimal _amountPaid;

    [ObservableProperty]
    private DateTime _expectedDeliveryDate = DateTime.Now.AddDays(3);

    public JewelryRepairViewModel(
        IUnitOfWork unitOfWork,
        IRegisterSessionService registerSession,
        IMediator mediator,
        IPrintService printService,
        IAccountingEngine accountingEngine,
        ICurrentUserService currentUserService)
    {
        _unitOfWork = unitOfWork;
        _registerSession = registerSession;
        _mediator = mediator;
        _printService = printService;
        _accountingEngine = accountingEngine;
        _currentUserService = currentUserService;
        
        ExpectedDeliveryDate = DateTime.Now.AddDays(2);
        
        // تحميل الطلبات عند فتح الشاشة
        _ = LoadOrdersAsync();
    }

    [RelayCommand]
    public async Task LoadOrdersAsync()
    {
        try
        {
            // Every order is loaded, and filtering and sorting then happen in memory.
            var orders = await _unitOfWork.Repository<JewelryRepairOrder>().GetAllAsync();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // A match on customer name, order number or phone is enough; string.Contains here
                // is ordinal and case-sensitive.
                orders = orders.Where(x => x.CustomerName.Contains(SearchText) || x.OrderNumber.Contains(SearchText) || x.PhoneNumber.Contains(SearchText)).ToList();
            }

            // The collection is replaced as a whole, newest CreatedAt first, which raises one
            // property change for the binding instead of per-item notifications.
            RepairOrders = new ObservableCollection<JewelryRepairOrder>(orders.OrderByDescending(x => x.CreatedAt));
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task CreateOrderAsync()
    {
        // Creation stops silently here when BlockIfClosed reports the register session as closed.
        if (_registerSession.BlockIfClosed()) return;
        if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(ProblemDescription))
        {
            MessageBox.Show("اسم الزبون ووصف المشكلة مطلوبان.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The order is built before any ledger posting so that its OrderNumber can tag the
            // revenue and custody entries.
            var order = new JewelryRepairOrder(
                CustomerName, PhoneNumber, ItemType, ProblemDescription,
                Weight, Karat, ExpectedCost, AmountPaid, ExpectedDeliveryDate);

            // Delegate accounting strictly to the GL Engine
            if (AmountPaid > 0)
            {
                // An advance payment is booked as repair revenue at intake; a zero amount posts
                // nothing.
                await _accountingEngine.RecordRepairRevenueAsync(order.OrderNumber, CustomerName, AmountPaid, default);
            }
            
            if (Weight > 0)
            {
                // Gold weight and karat are recorded as customer gold held in custody, which the
                // delivery step releases later.
                await _accountingEngine.RecordRepairAssetCustodyAsync(order.OrderNumber, CustomerName, Weight, Karat, default);
            }

            await _unitOfWork.Repository<JewelryRepairOrder>().AddAsync(order);
            // The order row is saved only after the accounting calls return, so an exception from
            // either call means the order is never added.
            await _unitOfWork.SaveChangesAsync();

            if (MessageBox.Show("تم إنشاء طلب الصيانة بنجاح. هل ترغب في طباعة وصل الاستلام؟", "تأكيد الطباعة", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                _printService.PrintRepairIntakeReceipt(order, settings.StoreName, settings.StoreAddress, settings.ContactPhone, settings.TaxNumber, settings.InvoiceNote, settings.StoreLogoBase64);
            }

            // The form is cleared only after a successful save, and karat goes back to 21 and
            // delivery to three days ahead.
            CustomerName = string.Empty;
            PhoneNumber = string.Empty;
            ProblemDescription = string.Empty;
            Weight = 0;
            Karat = 21;
            ExpectedCost = 0;
            AmountPaid = 0;
            ExpectedDeliveryDate = DateTime.Now.AddDays(3);
            
            await LoadOrdersAsync();
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task MarkAsDeliveredAsync()
    {
        // Both a missing selection and a closed register session end the command without any
        // message.
        if (SelectedOrder == null || _registerSession.BlockIfClosed()) return;
        if (SelectedOrder.Status == "Delivered")
        {
            MessageBox.Show("هذا الطلب تم تسليمه مسبقاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Example: expected cost 50000 with 20000 paid gives 30000 due; if the amount paid exceeds
        // the cost, the result is negative and nothing is collected.
        var remainingCost = SelectedOrder.ExpectedCost - SelectedOrder.AmountPaid;
        if (MessageBox.Show($"هل أنت متأكد من تسليم القطعة للزبون؟\nالمبلغ المتبقي: {remainingCost} د.ع", "تأكيد التسليم", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            if (remainingCost > 0)
            {
                // The outstanding balance is booked as revenue and then applied to the order, so
                // that AmountPaid matches the ledger.
                await _accountingEngine.RecordRepairRevenueAsync(SelectedOrder.OrderNumber, SelectedOrder.CustomerName, remainingCost, default);
                SelectedOrder.RegisterPayment(remainingCost);
            }

            if (SelectedOrder.Weight > 0)
            {
                // Releasing custody uses the same weight and karat that were recorded at intake.
                await _accountingEngine.ReleaseRepairAssetCustodyAsync(SelectedOrder.OrderNumber, SelectedOrder.CustomerName, SelectedOrder.Weight, SelectedOrder.Karat, default);
            }

            // Setting the status to "Delivered" is what makes the check above reject a second
            // delivery of the same order.
            SelectedOrder.UpdateStatus("Delivered");
            _unitOfWork.Repository<JewelryRepairOrder>().Update(SelectedOrder);
            await _unitOfWork.SaveChangesAsync();

            if (MessageBox.Show("تم تسليم القطعة وإغلاق الطلب بنجاح.\n\nهل تريد طباعة وصل التسليم للعميل؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                _printService.PrintRepairDeliveryReceipt(SelectedOrder, settings.StoreName, settings.StoreAddress, settings.ContactPhone, settings.TaxNumber, settings.InvoiceNote, settings.StoreLogoBase64);
            }

            await LoadOrdersAsync();
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// Both create and deliver commands share this admin check as their CanExecute.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;
}
