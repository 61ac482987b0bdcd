/*
 * Backs a WPF screen that sends raw gold to workshops as job orders and receives finished pieces
 * back against them. Each action builds a MediatR command or query from the bound input properties
 * and sends it. It then shows an Arabic message box with the outcome, and on success resets its
 * inputs and calls LoadDashboardAsync to refresh every list and total. Received pieces are first
 * collected in ReceivedItemsCart and are submitted together when an order is finalized, so the
 * selected order and the cart are state shared by those two commands. After a successful issue or
 * receipt, an HTML-formatted Telegram summary is also posted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Manufacturing;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Workshops;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class ManufacturingCommandCenterViewModel : ObservableObject
    {
        /// <summary>
        /// All data reads and writes in this class go through this dispatcher as queries and
        /// commands.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Used only after a job order is issued or received, to post a summary message.
        /// </summary>
        private readonly ITelegramBotService _telegramBotService;
        /// <summary>
        /// Read by CanExecuteAdmin to decide whether the send, add-to-cart and finalize commands
        /// can run.
        /// </summary>
        private readonly ICurrentUserService _currentUserService;

        /// <summary>
        /// Backing field for UndoMovementCommand, created on first access.
        /// </summary>
        private AsyncRelayCommand<ManufacturingOrderDto?>? _undoMovementCommand;

        /// <summary>
        /// Set from GetTotalGoldInWorkshopsQuery on each dashboard load.
        /// </summary>
        [ObservableProperty]
        private decimal _totalGoldInWorkshops;

        /// <summary>
        /// Mirrors PendingOrders.Count after each load.
        /// </summary>
        [ObservableProperty]
        private int _activeOrdersCount;

        [ObservableProperty]
        private ObservableCollection<ManufacturingOrderDto> _pendingOrders = new();

        /// <summary>
        /// Pieces received from a workshop that wait to be submitted by FinalizeOrderAsync; the sum
        /// of their Weight values drives the waste calculation.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ManufacturingReceiptItemViewModel> _receivedItemsCart = new();

        [ObservableProperty]
        private ObservableCollection<UnconvertedPurchaseItemDto> _unconvertedPurchases = new();

        /// <summary>
        /// Selecting an item pre-fills SendRawWeight and SendKarat through
        /// OnSelectedPurchaseItemChanged, and its ItemId is passed with the issued order.
        /// </summary>
        [ObservableProperty]
        private UnconvertedPurchaseItemDto? _selectedPurchaseItem;

        [ObservableProperty]
        private ObservableCollection<WorkshopDto> _workshops = new();

        [ObservableProperty]
        private WorkshopDto? _selectedWorkshop;

        /// <summary>
        /// Must be above zero to issue an order, but it is replaced by NetGoldWeight plus
        /// StoneWeight when either of those is entered.
        /// </summary>
        [ObservableProperty]
        private decimal _sendRawWeight;

        [ObservableProperty]
        private decimal _netGoldWeight;

        [ObservableProperty]
        private decimal _stoneWeight;

        [ObservableProperty]
        private decimal _stonePrice;

        [ObservableProperty]
        private string _receiverName = string.Empty;

        /// <summary>
        /// Defaults to 21 and is set back to 21 after each successful send.
        /// </summary>
        [ObservableProperty]
        private int _sendKarat = 21;

        /// <summary>
        /// Entered in SendCurrency and converted to IQD before the order is issued.
        /// </summary>
        [ObservableProperty]
        private decimal _sendWorkshopFees;

        [ObservableProperty]
        private string _sendCurrency = "IQD";

        [ObservableProperty]
        private string _sendPaymentMethod = "Debt";

        [ObservableProperty]
        private ManufacturingOrderDto? _selectedOrder;

        [ObservableProperty]
        private string _receiveProductName = string.Empty;

        [ObservableProperty]
        private string _receiveItemType = string.Empty;

        [ObservableProperty]
        private decimal _receiveItemWeight;

        [ObservableProperty]
        private decimal _receiveItemGrossWeight;

        [ObservableProperty]
        private int _receiveItemKarat = 21;

        [ObservableProperty]
        private decimal _receiveItemLaborCost;

        [ObservableProperty]
        private string _receiveCurrency = "IQD";

        /// <summary>
        /// Optional override for waste; zero or less means the waste is computed as the sent weight
        /// minus the received net weight.
        /// </summary>
        [ObservableProperty]
        private decimal _receiveWasteWeight;

        /// <summary>
        /// Together with ReceiveSelectedBulkItem, this decides whether a received piece is linked
        /// to an existing bulk item; both keep their values through the input reset after adding to
        /// the cart.
        /// </summary>
        [ObservableProperty]
        private bool _receiveIsAddToBulk;

        [ObservableProperty]
        private int _receivePiecesCount = 1;

        [ObservableProperty]
        private ZalvoFen.Domain.Entities.GoldItem _receiveSelectedBulkItem;

        /// <summary>
        /// Bulk inventory items, reloaded on each dashboard refresh; each cart row receives its own
        /// copy of this list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ZalvoFen.Domain.Entities.GoldItem> _globalAvailableBulkItems = new();

        /// <summary>
        /// The dashboard load starts here without being awaited, so the collections fill in after
        /// construction has returned.
        /// </summary>
        public ManufacturingCommandCenterViewModel(IMediator mediator, ITelegramBotService telegramBotService, ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;

            _ = LoadDashboardAsync();
        }

        /// <summary>
        /// Runs the five queries one after another. PendingOrders and GlobalAvailableBulkItems are
        /// cleared and refilled in place. UnconvertedPurchases and Workshops are replaced with new
        /// collections, which raises their property-changed notifications for bound views.
        /// </summary>
        [RelayCommand]
        private async Task LoadDashboardAsync()
        {
            var activeOrders = await _mediator.Send(new GetActiveJobOrdersQuery());
            PendingOrders.Clear();
            foreach (var order in activeOrders)
            {
                PendingOrders.Add(order);
            }
            ActiveOrdersCount = PendingOrders.Count;

            TotalGoldInWorkshops = await _mediator.Send(new GetTotalGoldInWorkshopsQuery());

            var purchases = await _mediator.Send(new GetUnconvertedPurchasesQuery());
            UnconvertedPurchases = new ObservableCollection<UnconvertedPurchaseItemDto>(purchases);

            var workshops = await _mediator.Send(new GetWorkshopsQuery());
            Workshops = new ObservableCollection<WorkshopDto>(workshops);

            // Load bulk items globally
            var bulkItems = await _mediator.Send(new ZalvoFen.Application.Features.Inventory.GetFilteredInventoryQuery { IncludeOnlyBulk = true });
            GlobalAvailableBulkItems.Clear();
            foreach (var it in bulkItems) GlobalAvailableBulkItems.Add(it);
        }

        /// <summary>
        /// Built by hand rather than generated; unlike the send, add and finalize commands, it
        /// carries no CanExecute check.
        /// </summary>
        public IAsyncRelayCommand<ManufacturingOrderDto?> UndoMovementCommand => _undoMovementCommand ??= new AsyncRelayCommand<ManufacturingOrderDto?>(UndoMovementAsync);

        private async Task UndoMovementAsync(ManufacturingOrderDto? order)
        {
            // A null parameter, such as an invocation with no row, does nothing.
            if (order == null) return;

            var result = System.Windows.MessageBox.Show("هل انت متأكد من حذف هذه الحركة؟ سيتم ارجاع الذهب.", "تأكيد الحذف", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // The dashboard reload below runs only when this command completes without
                // throwing; a failure leaves the lists as they were and shows an error message
                // instead.
                var command = new CancelJobOrderCommand(order.Id);
                await _mediator.Send(command);

                System.Windows.MessageBox.Show("تم حذف الحركة بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                await LoadDashboardAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Manufacturing.Delete"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task SendToWorkshopAsync()
        {
            // Validation happens before the rate lookup: a missing workshop, or a weight of zero
            // or less, stops here without sending anything.
            if (SelectedWorkshop == null || SendRawWeight <= 0)
            {
                System.Windows.MessageBox.Show("يرجى اختيار الورشة والوزن بشكل صحيح.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Load system settings to get the primary USD to IQD rate
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                // A rate of zero or less falls back to 1500 IQD per dollar. For example, 20 USD of
                // fees at a rate of 1480 becomes 29,600 IQD; any currency other than USD is taken
                // as IQD unchanged.
                decimal usdRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;

                // Convert fees to IQD if USD selected
                decimal finalFees = SendCurrency == "USD" ? SendWorkshopFees * usdRate : SendWorkshopFees;

                // Null when no purchase item is selected, so the order is then issued without a
                // link to a purchase.
                Guid? purchaseItemId = SelectedPurchaseItem?.ItemId;

                // Purity is derived from the karat through GoldHelper and is sent alongside it.
                decimal purity = GoldHelper.GetPurity(SendKarat);
                // When net gold or stones are entered, the raw weight sent is recalculated as net gold
                // plus stones, replacing the value that was checked above. For example, 10.5 g gold
                // plus 1.5 g stone gives 12 g.
                if (NetGoldWeight + StoneWeight > 0) SendRawWeight = NetGoldWeight + StoneWeight;

                // NetGoldWeight, StoneWeight, StonePrice and ReceiverName are passed as entered,
                // even when they are zero or empty.
                var command = new IssueJobOrderCommand(
                    SelectedWorkshop.Id,
                    SendRawWeight,
                    SendKarat,
                    purity,
                    finalFees,
                    SendPaymentMethod,
                    purchaseItemId,
                    NetGoldWeight,
                    StoneWeight,
                    StonePrice,
                    ReceiverName
                );

                // The order is already issued before the notification below is sent. An exception
                // from the notification is ignored so the inputs are still reset and the dashboard
                // reloaded.
                await _mediator.Send(command);

                // Send Telegram Notification
                string msg = $"📤 <b>أمر شغل جديد (إرسال للورشة)</b>\n" +
                             $"الورشة: <b>{SelectedWorkshop.Name}</b>\n" +
                             $"الوزن الخام المرسل: <code>{SendRawWeight:N2}g</code> (عيار {SendKarat})\n" +
                             $"الأجور المتفق عليها: <code>{finalFees:N0} د.ع</code>";
                try { await _telegramBotService.SendMessageAsync(msg); }
                catch (Exception notifyEx) { System.Diagnostics.Debug.WriteLine(notifyEx); }

                System.Windows.MessageBox.Show("تم إصدار أمر الشغل بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                
                // Reset inputs
                SelectedWorkshop = null;
                // The workshop, purchase selection and main send fields go back to their defaults.
                // Clearing SelectedPurchaseItem calls OnSelectedPurchaseItemChanged with null,
                // which changes nothing.
                SendRawWeight = 0;
                SendKarat = 21;
                SendWorkshopFees = 0;
                SendCurrency = "IQD";
                SendPaymentMethod = "Debt";
                SelectedPurchaseItem = null;
                
                await LoadDashboardAsync();
            }
            catch (Exception ex)
            {
                // A failure before the order is issued leaves every input as entered, so the user
                // can correct it and retry.
                System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Manufacturing.Execute"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task AddItemToReceiptCartAsync()
        {
            // A piece needs a name, a type and a net weight above zero.
            if (string.IsNullOrWhiteSpace(ReceiveProductName) || string.IsNullOrWhiteSpace(ReceiveItemType) || ReceiveItemWeight <= 0)
            {
                System.Windows.MessageBox.Show("يرجى إدخال اسم القطعة ونوع المصاغ والوزن بشكل صحيح.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Verify Net Weight cannot exceed Gross Weight manually entered
            if (ReceiveItemGrossWeight > 0 && ReceiveItemGrossWeight < ReceiveItemWeight)
            {
                // A gross weight of zero skips this check, so leaving the gross weight empty is
                // allowed.
                System.Windows.MessageBox.Show("الوزن القائم يجب أن يكون مساوياً أو أكبر من الوزن الصافي.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Load rate to convert labor to IQD
            var settings = await _mediator.Send(new GetSystemSettingsQuery());
            // Labor is stored in the cart already converted to IQD, with the same 1500 fallback as
            // the send path; for example, 5 USD at 1500 becomes 7,500 IQD.
            decimal usdRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
            decimal laborCostIqd = ReceiveCurrency == "USD" ? ReceiveItemLaborCost * usdRate : ReceiveItemLaborCost;

            // The bulk choice is copied from the current selection only at creation; later changes
            // to ReceiveSelectedBulkItem do not alter rows already in the cart.
            var item = new ManufacturingReceiptItemViewModel
            {
                ProductName = ReceiveProductName,
                ItemType = ReceiveItemType,
                Weight = ReceiveItemWeight,
                GrossWeight = ReceiveItemGrossWeight,
                Karat = ReceiveItemKarat,
                LaborCost = laborCostIqd,
                IsAddToBulk = ReceiveIsAddToBulk,
                PiecesCount = ReceivePiecesCount,
                SelectedBulkItem = ReceiveSelectedBulkItem,
                AvailableBulkItems = new System.Collections.ObjectModel.ObservableCollection<ZalvoFen.Domain.Entities.GoldItem>(GlobalAvailableBulkItems)
            };

            ReceivedItemsCart.Add(item);

            // Reset inputs
            ReceiveProductName = string.Empty;
            ReceiveItemType = string.Empty;
            ReceiveItemWeight = 0;
            ReceiveItemGrossWeight = 0;
            ReceiveItemLaborCost = 0;
            ReceiveCurrency = "IQD";
            ReceiveItemKarat = 21;
            ReceivePiecesCount = 1;
            // NOTE: ReceiveSelectedBulkItem and ReceiveIsAddToBulk are preserved so the user can select multiple jewelry diese sets for one bulk asset
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task FinalizeOrderAsync()
        {
            if (SelectedOrder == null)
            {
                System.Windows.MessageBox.Show("يرجى تحديد أمر الشغل أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // An empty cart is rejected, so every finalized order carries at least one received
            // piece.
            if (ReceivedItemsCart.Count == 0)
            {
                System.Windows.MessageBox.Show("لم يتم إضافة أي مصاغ مستلم للصندوق.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            decimal totalReceivedWeight = ReceivedItemsCart.Sum(x => x.Weight);
            // Waste is based on net weights only. For example, 100 g sent with pieces of 60 g and
            // 36.5 g received gives 3.5 g; if more comes back than was sent, the result is
            // negative.
            decimal calculatedWaste = SelectedOrder.SentRawWeight - totalReceivedWeight;

            // Allow user to override waste or auto calculate
            decimal finalWaste = ReceiveWasteWeight > 0 ? ReceiveWasteWeight : calculatedWaste;
            // Cart labor values are already in IQD, so the total is a plain sum.
            decimal totalLabor = ReceivedItemsCart.Sum(x => x.LaborCost);

            // The confirmation formats labor with the current culture's currency format, while the
            // Telegram text prints it as a plain number with an IQD suffix.
            var result = System.Windows.MessageBox.Show($"سيتم إغلاق الأمر للورشة: {SelectedOrder.WorkshopName}\n" +
                                                        $"الوزن المرسل: {SelectedOrder.SentRawWeight}g\n" +
                                                        $"الوزن المستلم: {totalReceivedWeight}g\n" +
                                                        $"نسبة الهدر: {finalWaste}g\n" +
                                                        $"إجمالي أجور الصياغة المضافة للمصاغ: {totalLabor:C}\n\n" +
                                                        $"هل أنت متأكد من الإغلاق؟", 
                                                        "تأكيد استلام", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // Purity is recomputed from each row's karat. A bulk item id is sent only when the
                // row is marked for bulk and has a bulk item chosen; otherwise it is null.
                var itemsDto = ReceivedItemsCart.Select(x => new ManufacturingReceiptItemDto(
                    x.ProductName,
                    x.ItemType,
                    x.Weight,
                    x.Karat,
                    GoldHelper.GetPurity(x.Karat),
                    x.LaborCost,
                    x.GrossWeight,
                    x.IsAddToBulk && x.SelectedBulkItem != null ? x.SelectedBulkItem.Id : (Guid?)null,
                    x.PiecesCount
                )).ToList();

                // The waste sent here is the same finalWaste value the user confirmed.
                var command = new ReceiveJobOrderCommand(
                    SelectedOrder.Id,
                    itemsDto,
                    finalWaste
                );

                await _mediator.Send(command);

                // Send Telegram Notification
                string msg = $"📥 <b>استلام من الورشة (إغلاق أمر شغل)</b>\n" +
                             $"الورشة: <b>{SelectedOrder.WorkshopName}</b>\n" +
                             $"الوزن المستلم الكلي: <code>{totalReceivedWeight:N2}g</code>\n" +
                             $"الهدر المسجل: <code>{finalWaste:N2}g</code>\n" +
                             $"إجمالي أجور الصياغة المضافة: <code>{totalLabor:N0} د.ع</code>\n" +
                             $"عدد القطع: {itemsDto.Count}";
                // The order is already closed before this notification is sent. An exception from
                // the notification is ignored so the reset and reload still follow.
                try { await _telegramBotService.SendMessageAsync(msg); }
                catch (Exception notifyEx) { System.Diagnostics.Debug.WriteLine(notifyEx); }

                System.Windows.MessageBox.Show("تم إغلاق أمر الشغل واستلام المصاغ بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                
                // The cart, the order selection and the waste override are cleared only after
                // success; after a failure they stay, so the user can correct them and resubmit.
                ReceivedItemsCart.Clear();
                SelectedOrder = null;
                ReceiveWasteWeight = 0;

                await LoadDashboardAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Manufacturing.Receive"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Runs after SelectedPurchaseItem changes. A non-null purchase copies its weight and karat
        /// into the send fields, while null leaves those fields as they are; this is why the send
        /// reset clears them separately.
        /// </summary>
        partial void OnSelectedPurchaseItemChanged(UnconvertedPurchaseItemDto? value)
        {
            if (value != null)
            {
                SendRawWeight = value.Weight;
                SendKarat = value.Karat;
            }
        }
        /// <summary>
        /// Gates the three generated commands, which cannot execute while IsAdmin is false.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;
    }
}
