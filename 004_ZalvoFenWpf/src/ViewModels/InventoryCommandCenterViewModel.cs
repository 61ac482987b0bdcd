/*
 * Backs the inventory screen: it loads dashboard totals, the main item list and the tray list
 * through MediatR queries, and sends the create, edit, add-to-tray, delete, release, merge and
 * declaration commands. After each successful command it runs LoadDashboardAsync again. One set of
 * input fields serves three save paths, and IsEditMode and IsAssignToTray decide which command
 * SaveItemAsync builds. Item types pass through CleanAndTranslateItemType before they enter
 * ItemTypes, and ItemTypes is kept in a JSON file in the user's application data folder. Scale
 * readings arrive on an event and are written into InputNetWeight on the UI dispatcher.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Domain.Common;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using ClosedXML.Excel;
using Microsoft.Win32;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class InventoryCommandCenterViewModel : ObservableObject
    {
        /// <summary>
        /// Every query and command goes through this mediator, and it is also handed to
        /// DeliverToSupplierDialog.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// Read only by CanExecuteAdmin, which gates the save, delete, merge and declaration
        /// commands.
        /// </summary>
        private readonly ICurrentUserService _currentUserService;
        /// <summary>
        /// The constructor subscribes OnScaleWeightReceived to this service's weight event.
        /// </summary>
        private readonly IScaleService _scaleService;
        /// <summary>
        /// Used only by PrintBarcodeDirectAsync to send label print jobs.
        /// </summary>
        private readonly IBarcodePrinterService _printerService;

        /// <summary>
        /// This and the weight totals below are copied from the dashboard metrics in
        /// LoadDashboardAsync and are not computed here.
        /// </summary>
        [ObservableProperty]
        private decimal _totalGrossWeight;

        /// <summary>
        /// Holds the metrics' 24-karat-equivalent weight, which differs from TotalGrossWeight.
        /// </summary>
        [ObservableProperty]
        private decimal _total24KaratWeight;

        [ObservableProperty]
        private int _totalItems;

        /// <summary>
        /// The four per-karat totals map one to one onto Weight18K, Weight21K, Weight22K and
        /// Weight24K of the metrics.
        /// </summary>
        [ObservableProperty]
        private decimal _totalWeight18K;

        [ObservableProperty]
        private decimal _totalWeight21K;

        [ObservableProperty]
        private decimal _totalWeight22K;

        [ObservableProperty]
        private decimal _totalWeight24K;

        /// <summary>
        /// Written by hand in the same pattern as the generated properties: it raises changing and
        /// changed only when the value actually differs.
        /// </summary>
        private decimal _totalAvailableIQD;
        public decimal TotalAvailableIQD
        {
            get => _totalAvailableIQD;
            set { if (_totalAvailableIQD != value) { OnPropertyChanging(nameof(TotalAvailableIQD)); _totalAvailableIQD = value; OnPropertyChanged(nameof(TotalAvailableIQD)); } }
        }

        /// <summary>
        /// Reported as its own figure because scrap items are removed from InventoryList and
        /// BulkItems.
        /// </summary>
        private decimal _totalScrapGoldWeight;
        public decimal TotalScrapGoldWeight
        {
            get => _totalScrapGoldWeight;
            set { if (_totalScrapGoldWeight != value) { OnPropertyChanging(nameof(TotalScrapGoldWeight)); _totalScrapGoldWeight = value; OnPropertyChanged(nameof(TotalScrapGoldWeight)); } }
        }

        /// <summary>
        /// Each real change runs ApplyFilter at once, so the grid narrows while the user types.
        /// </summary>
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    OnPropertyChanging(nameof(SearchText));
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// The filter goes on the default collection view of the current InventoryList instance.
        /// LoadDashboardAsync replaces that instance on every load, which yields a new view, so the
        /// filter has to be applied again after each load.
        /// </summary>
        private void ApplyFilter()
        {
            if (InventoryList == null) return;
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(InventoryList);
            if (view == null) return;

            // Blank or whitespace-only text removes the filter, so every item shows.
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                view.Filter = null;
            }
            else
            {
                // The lambda reads the _searchText field each time it runs rather than a captured
                // copy. Example: the text "12" keeps an item whose barcode is "A123" or whose
                // product name contains "12", ignoring case. A null barcode or name counts as no
                // match.
                view.Filter = item =>
                {
                    if (item is GoldItem gold)
                    {
                        return (gold.Barcode?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                               (gold.ProductName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false);
                    }
                    // Any row that is not a GoldItem is hidden while a search is active.
                    return false;
                };
            }
        }

        /// <summary>
        /// Filled once in the constructor with 24, 22, 21 and 18.
        /// </summary>
        public List<int> Karats { get; }

        private GoldItem? _selectedBulkItem;
        /// <summary>
        /// The tray chosen as the target for new pieces. Picking one turns IsAssignToTray on and
        /// clearing it turns the switch off, but only when the selection really changes.
        /// </summary>
        public GoldItem? SelectedBulkItem
        {
            get => _selectedBulkItem;
            set
            {
                if (SetProperty(ref _selectedBulkItem, value))
                {
                    IsAssignToTray = value != null; // Auto-toggle the switch if a tray is selected from the dropdown
                }
            }
        }

        /// <summary>
        /// Going through the property setter also switches IsAssignToTray off.
        /// </summary>
        [RelayCommand]
        private void ClearSelectedBulkItem()
        {
            SelectedBulkItem = null;
        }

        [RelayCommand]
        private void OpenTrayManagement()
        {
            // Resolved from the application host, and nothing opens when the host is not
            // available.
            var navService = App.AppHost?.Services.GetRequiredService<INavigationService>();
            if (navService != null)
            {
                // The view model is created for this specific window before it is shown modally,
                // and the call blocks until the window closes.
                var window = navService.CreateWindow<ZalvoFen.Wpf.Views.Windows.TrayManagementWindow>();
                window.DataContext = navService.CreateForWindow<TrayManagementViewModel>(window);
                window.ShowDialog();
            }
        }



        /// <summary>
        /// The dashboard is reloaded after the audit dialog returns, so totals and lists show any
        /// changes the audit made.
        /// </summary>
        [RelayCommand]
        private async void OpenInventoryAudit()
        {
            var navService = App.AppHost?.Services.GetRequiredService<INavigationService>();
            if (navService != null)
            {
                ZalvoFen.Wpf.Views.InventoryAuditView.ShowAuditDialog(navService);
                await LoadDashboardAsync();
            }
        }

        /// <summary>
        /// Built by hand instead of by the generator, and created lazily on first access.
        /// </summary>
        public IRelayCommand OpenQuickAuditCommand => _openQuickAuditCommand ?? (_openQuickAuditCommand = new RelayCommand(OpenQuickAudit));
        private RelayCommand? _openQuickAuditCommand;

        /// <summary>
        /// The window gets the live InventoryList collection itself, not a copy.
        /// </summary>
        private void OpenQuickAudit()
        {
            // جرد سريع: تستخدمه عندما تريد جرداً سريعاً دون أن تفتح الجرد الشامل.
            var window = new ZalvoFen.Wpf.Views.QuickInventoryAuditWindow(InventoryList);

            // Setting the owner is best effort, and any exception here is swallowed so the window
            // still opens.
            try
            {
                var owner = System.Windows.Application.Current?.MainWindow;
                // The main window becomes the owner only if it exists, is a different window and
                // is visible.
                if (owner != null && !ReferenceEquals(owner, window) && owner.IsVisible)
                {
                    window.Owner = owner;
                }
            }
            catch
            {
                // Ignore if owner setting fails (e.g., running without a windowed host in tests)
            }

            window.ShowDialog();
        }

        [RelayCommand]
        public async Task LoadDashboardAsync()
        {
            try
            {
                // جلب المقاييس المالية والوزنية
                var metrics = await _mediator.Send(new GetInventoryDashboardMetricsQuery());
                // Metric values are assigned one by one, and each assignment raises its own change
                // notification.
                TotalGrossWeight = metrics.TotalGrossWeight;
                Total24KaratWeight = metrics.Total24kEquivalentWeight;
                TotalItems = metrics.TotalItemCount;
                TotalWeight18K = metrics.Weight18K;
                TotalWeight21K = metrics.Weight21K;
                TotalWeight22K = metrics.Weight22K;
                TotalWeight24K = metrics.Weight24K;
                TotalAvailableIQD = metrics.TotalAvailableIQD;
                TotalScrapGoldWeight = metrics.TotalScrapGoldWeight;

                // جلب قائمة المخزون الفعلي
                var items = await _mediator.Send(new GetFilteredInventoryQuery());
                // Filter out ScrapGold from the main inventory list to prevent cluttering
                InventoryList = new ObservableCollection<GoldItem>(items.Where(x => x.LocationStatus != LocationStatus.Scrap));

                // Load custom item types based on current inventory
                foreach (var item in InventoryList)
                {
                    // Types are registered here with saving off, and the single
                    // SaveCustomItemTypes call after the loop writes the file once instead of once
                    // per item.
                    if (!string.IsNullOrWhiteSpace(item.ItemType))
                    {
                        RegisterItemType(item.ItemType, false);
                    }
                }
                SaveCustomItemTypes();
                
                // This step is needed because InventoryList was just replaced with a new
                // collection, which has a new default view.
                ApplyFilter();

                // جلب قائمة الصواني
                var bulkItems = await _mediator.Send(new GetFilteredInventoryQuery { IncludeOnlyBulk = true });
                // Unlike InventoryList, BulkItems is emptied and refilled in place, so bindings
                // keep the same collection instance. Scrap trays are left out here as well.
                BulkItems.Clear();
                foreach (var item in bulkItems.Where(x => x.LocationStatus != LocationStatus.Scrap))
                {
                    BulkItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                // The text shown to the user is built from the exception with a fixed context tag
                // for this screen.
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The button is enabled only for admins. The method builds one of three commands: an
        /// update in edit mode, an add-to-tray when the tray switch is on, and a create otherwise.
        /// Each path that succeeds clears its inputs and reloads the dashboard.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task SaveItemAsync()
        {
            // A stone weight of zero is allowed but a negative one is not, and the net weight must
            // be above zero. Example: stone 0.5 with net 0 is rejected before any command is sent.
            if (InputStoneWeight < 0 || InputNetWeight <= 0)
            {
                MessageBox.Show("الوزن الصافي يجب أن يكون أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // In bulk mode we require at least 1 piece.
            if (IsBulkItem && InputPieceCount <= 0)
            {
                // This check applies only to bulk items, so a single piece may keep any piece
                // count.
                MessageBox.Show("عدد القطع يجب أن يكون أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Supplier labor is checked for edits and new items only, because AddToTrayCommand
            // does not carry supplier labor.
            if (IsEditMode || !IsAssignToTray)
            {
                if (!ValidateSupplierLaborInput()) return;
            }

            try
            {
                // Edit mode always wins, even if a tray is still selected.
                if (IsEditMode)
                {
                    // A type that normalizes to empty, such as corrupt text or an unknown Latin
                    // name, falls back to the default type. A valid type is added to ItemTypes and
                    // saved.
                    var cleanedType = CleanAndTranslateItemType(SelectedItemType);
                    if (!string.IsNullOrWhiteSpace(cleanedType)) { SelectedItemType = cleanedType; RegisterItemType(cleanedType); } else { SelectedItemType = "خاتم"; }
                    // Supplier labor counts as changed if the amount differs from the one loaded
                    // in EditItem, or if the currency changed while the amount is above zero.
                    // Example: loaded 5000 IQD, then switched to USD with the amount kept →
                    // changed. With amount 0, a currency switch alone → unchanged, and both labor
                    // arguments go as null.
                    var supplierLaborChanged = InputSupplierLaborAmount != _editOriginalSupplierLaborAmount ||
                        (InputSupplierLaborAmount > 0 && InputSupplierLaborCurrency != _editOriginalSupplierLaborCurrency);
                    // Gross weight is rebuilt as net plus stone. Example: net 10.5 and stone 0.7
                    // give 11.2.
                    var updateCommand = new UpdateGoldItemCommand(
                        InputBarcode,
                        InputProductName,
                        SelectedItemType,
                        SelectedKarat,
                        InputNetWeight + InputStoneWeight,
                        InputNetWeight,
                        InputLabor,
                        InputStoneCost,
                        InputSupplier,
                        "Inventory Edit",
                        InputPieceCount,
                        // تعديل أجور المورد لا يمس الصندوق: لا يُسجَّل إلا بمبلغ صريح.
                        NewSupplierLaborAmount: supplierLaborChanged ? InputSupplierLaborAmount : null,
                        NewSupplierLaborCurrency: supplierLaborChanged ? InputSupplierLaborCurrency : null);

                    // CancelEdit runs before the reload so the form leaves edit mode. If the
                    // result is false, nothing resets and the entered values stay for another try.
                    var success = await _mediator.Send(updateCommand);
                    if (success)
                    {
                        CancelEdit();
                        await LoadDashboardAsync();
                    }
                }
                else if (IsAssignToTray)
                {
                    // The tray switch can be on with no tray chosen, so this guard stops the
                    // command from being built with no target.
                    if (SelectedBulkItem == null)
                    {
                        MessageBox.Show("يجب تحديد صينية أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The piece goes into the chosen tray by its Id, with gross and net weight,
                    // piece count, labor and gold source. Barcode, name, karat and supplier are
                    // not sent on this path.
                    var command = new AddToTrayCommand(SelectedBulkItem.Id, InputNetWeight + InputStoneWeight, InputNetWeight, InputPieceCount, InputLabor, SelectedGoldSource);

                    var result = await _mediator.Send(command);
                    
                    if (result)
                    {
                        // Only the weight, piece, labor and tray inputs are reset. Barcode, name
                        // and supplier stay, which lets several additions be entered in a row.
                        InputStoneWeight = 0;
                        InputNetWeight = 0;
                        InputPieceCount = 1;
                        InputLabor = 0;
                        IsAssignToTray = false;
                        SelectedBulkItem = null;

                        await LoadDashboardAsync();
                        MessageBox.Show("تمت العملية.");
                    }
                }
                else
                {
                    // Purity is derived from the chosen karat and sent with the create command,
                    // and only this path uses it.
                    var purity = GoldHelper.GetPurity(SelectedKarat);
                    
                    // These values are saved before the form is cleared, so the label offered for
                    // printing after the reload uses what was entered.
                    string savedProductName = InputProductName;
                    decimal savedNetWeight = InputNetWeight;
                    decimal savedGrossWeight = InputNetWeight + InputStoneWeight;
                    int savedKarat = SelectedKarat;
                    decimal savedLabor = InputLabor;
                    
                    var cleanedType = CleanAndTranslateItemType(SelectedItemType);
                    if (!string.IsNullOrWhiteSpace(cleanedType)) { SelectedItemType = cleanedType; RegisterItemType(cleanedType); } else { SelectedItemType = "خاتم"; }
                    
                    // Wastage is fixed at zero. Supplier labor and its currency go only when the
                    // amount is positive, and otherwise both are null.
                    var command = new CreateGoldItemCommand(
                        InputBarcode,
                        InputProductName,
                        SelectedItemType,
                        SelectedKarat,
                        purity,
                        savedGrossWeight,
                        savedNetWeight,
                        savedLabor,
                        InputStoneCost,
                        0m, // WastagePercentage
                        InputSupplier,
                        PurchaseGoldRate,
                        IsBulkItem,
                        InputPieceCount,
                        SelectedTrayType,
                        SelectedGoldSource,
                        InputSupplierLaborAmount > 0 ? InputSupplierLaborAmount : null,
                        InputSupplierLaborAmount > 0 ? InputSupplierLaborCurrency : null);

                    // The command returns the new barcode. A null or empty result is treated as
                    // failure, so the form is left as it was.
                    var createdBarcode = await _mediator.Send(command);
                    if (!string.IsNullOrEmpty(createdBarcode))
                    {
                        // Karat, item type and gold source are kept for the next entry, and the
                        // other inputs go back to their defaults.
                        InputBarcode = string.Empty;
                        InputProductName = string.Empty;
                        InputStoneWeight = 0;
                        InputNetWeight = 0;
                        InputLabor = 0;
                        InputStoneCost = 0;
                        InputSupplier = string.Empty;
                        IsBulkItem = false;
                        InputPieceCount = 1;
                        ResetSupplierLaborInput();
                        
                        await LoadDashboardAsync();

                        // The label data is built from the saved values with a fixed "InVault"
                        // status, so the new item does not have to be found in the reloaded list.
                        var newItemDto = new GoldItemDto(
                            createdBarcode,
                            savedNetWeight,
                            savedKarat,
                            "InVault",
                            "Gold",
                            savedProductName,
                            savedGrossWeight,
                            savedLabor);

                        // Printing happens only after the item is saved and the dashboard
                        // reloaded, and only when the user answers Yes.
                        var result = MessageBox.Show(
                            "هل تريد طباعة باركود؟",
                            "طباعة الباركود",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            await PrintBarcodeDirectAsync(newItemDto);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void EditItem(GoldItem? item)
        {
            if (item == null) return;
            IsEditMode = true;
            InputBarcode = item.Barcode;
            InputProductName = item.ProductName;
            var cleaned = CleanAndTranslateItemType(item.ItemType);
            if (!string.IsNullOrWhiteSpace(cleaned))
                RegisterItemType(cleaned);
            // An item type that normalizes to empty is shown as the first known type, or the
            // default type if the list is empty.
            SelectedItemType = string.IsNullOrWhiteSpace(cleaned) ? ItemTypes.FirstOrDefault() ?? "خاتم" : cleaned;
            SelectedKarat = item.Karat;
            InputStoneWeight = item.GrossWeight - item.NetWeight;
            InputNetWeight = item.NetWeight;
            InputLabor = item.LaborCost;
            InputStoneCost = item.StoneCost;
            InputSupplier = item.SupplierName;
            InputPieceCount = item.PieceCount;
            // A missing supplier labor becomes 0 IQD. The loaded values are stored as the baseline
            // that SaveItemAsync compares against to find a change.
            InputSupplierLaborAmount = item.SupplierLaborAmount.GetValueOrDefault();
            InputSupplierLaborCurrency = item.SupplierLaborCurrency ?? "IQD";
            _editOriginalSupplierLaborAmount = InputSupplierLaborAmount;
            _editOriginalSupplierLaborCurrency = InputSupplierLaborCurrency;
        }

        [RelayCommand]
        public void CancelEdit()
        {
            IsEditMode = false;
            InputBarcode = string.Empty;
            InputProductName = string.Empty;
            InputStoneWeight = 0;
            InputNetWeight = 0;
            InputLabor = 0;
            InputStoneCost = 0;
            InputSupplier = string.Empty;
            SelectedKarat = 21;
            SelectedItemType = ItemTypes.FirstOrDefault() ?? "خاتم";
            ResetSupplierLaborInput();
        }

        private IRelayCommand<GoldItem?>? _returnToSupplierCommand;
        public IRelayCommand<GoldItem?> ReturnToSupplierCommand => 
            _returnToSupplierCommand ?? (_returnToSupplierCommand = new RelayCommand<GoldItem?>(ReturnToSupplier));

        /// <summary>
        /// The dialog does the supplier return itself through the mediator. The dashboard reloads
        /// only on a true dialog result, and that reload is not awaited; LoadDashboardAsync reports
        /// its own errors.
        /// </summary>
        public void ReturnToSupplier(GoldItem? item)
        {
            if (item == null) return;

            var dialog = new ZalvoFen.Wpf.Views.DeliverToSupplierDialog(item, _mediator);
            var result = dialog.ShowDialog();
            if (result == true)
            {
                _ = LoadDashboardAsync();
            }
        }

        private IAsyncRelayCommand<GoldItem?>? _printItemBarcodeCommand;
        public IAsyncRelayCommand<GoldItem?> PrintItemBarcodeCommand => 
            _printItemBarcodeCommand ?? (_printItemBarcodeCommand = new AsyncRelayCommand<GoldItem?>(PrintItemBarcodeAsync));

        /// <summary>
        /// The item's current status is converted to text for the label, while a newly created item
        /// uses a fixed status.
        /// </summary>
        public async Task PrintItemBarcodeAsync(GoldItem? item)
        {
            if (item == null) return;
            var itemDto = new GoldItemDto(
                item.Barcode,
                item.NetWeight,
                item.Karat,
                item.LocationStatus.ToString(),
                "Gold",
                item.ProductName,
                item.GrossWeight,
                item.LaborCost);

            await PrintBarcodeDirectAsync(itemDto);
        }

        /// <summary>
        /// The printer name comes from the saved sticker settings. If none is set, an available
        /// printer is looked up and saved to the settings so later prints skip the lookup. With no
        /// printer at all, the user is told to choose one and nothing prints.
        /// </summary>
        public async Task PrintBarcodeDirectAsync(GoldItemDto itemToPrint)
        {
            try
            {
                var settings = ZalvoFen.Wpf.Services.StickerSettingsStore.Load();

                var printerName = settings.PrinterName;
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    printerName = ZalvoFen.Wpf.Services.StickerSettingsStore.ResolveAvailablePrinterName();

                    if (!string.IsNullOrWhiteSpace(printerName))
                    {
                        settings.PrinterName = printerName;
                        ZalvoFen.Wpf.Services.StickerSettingsStore.Save(settings);
                    }
                }

                if (string.IsNullOrWhiteSpace(printerName))
                {
                    MessageBox.Show(
                        "لم يتم تحديد طابعة الباركود.\nيرجى فتح صفحة 'طباعة ملصقات الباركود' واختيار الطابعة من قائمة الطابعات.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The store name printed on the label comes from system settings, with a fixed
                // fallback when the result or its name is null.
                var settingsDto = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
                var storeName = settingsDto?.StoreName ?? "متجر الذهب النموذجي";

                // The layout comes from the same sticker settings. A one-item array is sent, and a
                // failure comes back as a flag plus error text rather than an exception.
                var layout = settings.ToLayout();
                var (success, error) = await _printerService.PrintTagsAsync(new[] { itemToPrint }, storeName, printerName, layout);
                
                if (!success)
                {
                    MessageBox.Show(error, "خطأ في الطابعة", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show($"تم إرسال أمر طباعة الباركود بنجاح إلى طابعة: {printerName}", "طباعة الباركود", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ في الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task DeleteItemAsync(GoldItem? item)
        {
            if (item == null) return;
            // The delete proceeds only when the user clicks Yes, and closing the box counts as No.
            if (item == null || MessageBox.Show("هل أنت متأكد من حذف هذه القطعة؟", "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var reason = $"تصفير يدوي: {item.ProductName} ({item.Barcode})";
                var success = await _mediator.Send(new DeleteGoldItemCommand(item.Barcode, reason));
                if (success)
                {
                    MessageBox.Show("تمت العملية.");
                    await LoadDashboardAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public async Task ReleaseReservationAsync(GoldItem? item)
        {
            if (item == null || item.LocationStatus != LocationStatus.Reserved || MessageBox.Show("هل أنت متأكد؟", "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var success = await _mediator.Send(new ReleaseGoldItemReservationCommand(item.Barcode));
                if (success)
                {
                    MessageBox.Show("تمت العملية.");
                    await LoadDashboardAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void ToggleMergeMode()
        {
            IsMergeMode = !IsMergeMode;
            if (!IsMergeMode)
            {
                CancelMerge();
            }
        }

        /// <summary>
        /// Rebuilds SelectedMergeItems from the given selection, skipping anything that is not a
        /// GoldItem. Bulk items count their PieceCount and single items count 1. Example: a bulk
        /// tray of 5 pieces at 20 g plus one item at 3 g gives 23 g and 6 pieces.
        /// </summary>
        public void SetMergeSelection(IList selectedItems)
        {
            SelectedMergeItems.Clear();
            foreach (var item in selectedItems)
            {
                if (item is GoldItem gi)
                {
                    SelectedMergeItems.Add(gi);
                }
            }

            // Update statistics
            MergeTotalWeight = SelectedMergeItems.Sum(x => x.NetWeight);
            MergeTotalPieces = SelectedMergeItems.Sum(x => x.IsBulkItem ? x.PieceCount : 1);
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task ExecuteMergeAsync()
        {
            if (SelectedMergeItems.Count < 2)
            {
                MessageBox.Show("يجب تحديد قطعتين على الأقل للدمج.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(MergeTargetName))
            {
                MessageBox.Show("يرجى كتابة اسم الصنف الجديد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A blank target type falls back to the type of the first selected item. The size
                // is always sent empty.
                var targetType = string.IsNullOrWhiteSpace(MergeTargetType) ? SelectedMergeItems.First().ItemType : MergeTargetType;
                var targetSize = string.Empty;

                var command = new MergeGoldItemsCommand(
                    SelectedMergeItems.Select(x => x.Id).ToList(),
                    MergeTargetName,
                    targetType,
                    targetSize);

                // On success, the selection and target fields are cleared and merge mode is left
                // before the reload.
                var success = await _mediator.Send(command);
                if (success)
                {
                    MessageBox.Show("تمت العملية.");
                    SelectedMergeItems.Clear();
                    MergeTargetName = string.Empty;
                    MergeTargetType = string.Empty;
                    IsMergeMode = false;
                    await LoadDashboardAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void CancelMerge()
        {
            SelectedMergeItems.Clear();
            MergeTargetName = string.Empty;
            MergeTargetType = string.Empty;
            MergeTotalWeight = 0;
            MergeTotalPieces = 0;
            IsMergeMode = false;
        }

        [RelayCommand]
        private void ToggleDeclarationMode()
        {
            IsDeclarationMode = !IsDeclarationMode;
            if (!IsDeclarationMode)
            {
                CancelDeclaration();
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task ExecuteDeclarationAsync()
        {
            if (string.IsNullOrWhiteSpace(DeclarationProductName) || DeclarationNetWeight <= 0)
            {
                MessageBox.Show("يرجى إدخال اسم الصنف والوزن بشكل صحيح.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var command = new RecordInventoryDeclarationCommand(
                    DeclarationProductName,
                    string.IsNullOrWhiteSpace(DeclarationItemType) ? "آخر" : DeclarationItemType,
                    DeclarationKarat,
                    DeclarationNetWeight,
                    DeclarationPieceCount,
                    DeclarationNotes);

                var success = await _mediator.Send(command);
                if (success)
                {
                    MessageBox.Show("تمت العملية.");
                    DeclarationProductName = string.Empty;
                    DeclarationItemType = string.Empty;
                    DeclarationNetWeight = 0;
                    DeclarationPieceCount = 1;
                    DeclarationNotes = string.Empty;
                    IsDeclarationMode = false;
                    await LoadDashboardAsync(); // Reload dashboard to show the newly recorded declaration
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "InventoryCommandCenter"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        public void CancelDeclaration()
        {
            DeclarationProductName = string.Empty;
            DeclarationItemType = string.Empty;
            DeclarationNetWeight = 0;
            DeclarationPieceCount = 1;
            DeclarationNotes = string.Empty;
            IsDeclarationMode = false;
        }

        /// <summary>
        /// The scale event can fire off the UI thread, so the write is queued on the dispatcher.
        /// Without a current Application the reading is dropped. Each reading overwrites any net
        /// weight typed by hand.
        /// </summary>
        private void OnScaleWeightReceived(decimal weight)
        {
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                InputNetWeight = weight;
            });
        }

        /// <summary>
        /// Contains no two entries that differ only in case, because entries are added only through
        /// RegisterItemType.
        /// </summary>
        public ObservableCollection<string> ItemTypes { get; } = new ObservableCollection<string>();

        /// <summary>
        /// ترجمة أشهر الأسماء الإنكليزية للأصناف إلى العربية.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTypeTranslations = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Ring", "خاتم" },
            { "Rings", "خاتم" },
            { "Necklace", "قلادة" },
            { "Necklaces", "قلادة" },
            { "Bracelet", "سوار" },
            { "Bracelets", "سوار" },
            { "Earring", "حلق" },
            { "Earrings", "حلق" },
            { "Set", "طقم" },
            { "Sets", "طقم" },
            { "Bangle", "أساور" },
            { "Bangles", "أساور" },
            { "Pendant", "مدالية" },
            { "Coin", "ليرة" },
            { "Coins", "ليرة" },
            { "Bar", "سبيكة" },
            { "Ingot", "سبيكة" },
            { "Belt", "حزام" },
            { "Chain", "سلسلة" },
            { "Chains", "سلسلة" },
            { "Half Set", "نصف طقم" },
            { "Medal", "مدالية" },
            { "Medallion", "مدالية" },
            { "Bars", "سبيكة" },
            { "Ingots", "سبيكة" },
            { "Belts", "حزام" },
            { "Brooch", "بروش" },
            { "Anklet", "خلخال" },
            { "Anklets", "خلخال" },
            { "Gold", "أخرى" },
            { "Jewelry", "أخرى" },
            { "Item", "أخرى" },
            { "Other", "أخرى" }
        };

        /// <summary>
        /// The first entry matches the default of SelectedTrayType.
        /// </summary>
        public List<string> TrayTypes { get; } = new List<string> { "جديد", "كسر" };

        /// <summary>
        /// عملات أجرة المورد المعروضة في الواجهة. إضافة عملة جديدة = سطر هنا ودعمها في
        /// <see cref="GoldItemSupplierLabor.IsValidCurrency"/>.
        /// </summary>
        public List<SupplierLaborCurrencyOption> SupplierLaborCurrencies { get; } = new()
        {
            new SupplierLaborCurrencyOption("IQD", "دينار"),
            new SupplierLaborCurrencyOption("USD", "دولار"),
        };

        /// <summary>
        /// Pairs a currency code, which is what gets stored and validated, with the name shown in
        /// the dropdown.
        /// </summary>
        public sealed record SupplierLaborCurrencyOption(string Code, string Name);

        /// <summary>
        /// Zero means no supplier labor. Only nonzero amounts are validated and only positive
        /// amounts are sent when creating an item.
        /// </summary>
        public decimal InputSupplierLaborAmount
        {
            get => _inputSupplierLaborAmount;
            set => SetProperty(ref _inputSupplierLaborAmount, value);
        }

        private string _inputSupplierLaborCurrency = "IQD";
        /// <summary>
        /// The setter replaces any code that IsValidCurrency rejects with IQD, so the property
        /// never holds a rejected code.
        /// </summary>
        public string InputSupplierLaborCurrency
        {
            get => _inputSupplierLaborCurrency;
            set => SetProperty(ref _inputSupplierLaborCurrency, GoldItemSupplierLabor.IsValidCurrency(value) ? value : "IQD");
        }

        /// <summary>
        /// The edit baseline is reset along with the inputs, so the next EditItem starts its
        /// comparison from fresh values.
        /// </summary>
        private void ResetSupplierLaborInput()
        {
            InputSupplierLaborAmount = 0;
            InputSupplierLaborCurrency = "IQD";
            _editOriginalSupplierLaborAmount = 0;
            _editOriginalSupplierLaborCurrency = "IQD";
        }

        private decimal _inputSupplierLaborAmount;
        // أجرة المورد عند فتح التعديل، للتمييز بين "لم تُمس" و"ضُبطت على صفر عمداً"
        private decimal _editOriginalSupplierLaborAmount;
        private string _editOriginalSupplierLaborCurrency = "IQD";

        /// <summary>
        /// Returns false after showing the message when validation throws an ArgumentException.
        /// Other exceptions are not caught here. A zero amount skips validation, whatever the
        /// currency.
        /// </summary>
        private bool ValidateSupplierLaborInput()
        {
            try
            {
                if (InputSupplierLaborAmount != 0)
                {
                    GoldItemSupplierLabor.Validate(InputSupplierLaborAmount, InputSupplierLaborCurrency);
                }
                return true;
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private RelayCommand<string>? _showFieldHelpCommand;
        /// <summary>
        /// Created on first access through the null-coalescing assignment.
        /// </summary>
        public IRelayCommand<string> ShowFieldHelpCommand => _showFieldHelpCommand ??= new RelayCommand<string>(ShowFieldHelp);

        /// <summary>
        /// Only the two known field keys show help, and any other key, including null, shows
        /// nothing.
        /// </summary>
        private static void ShowFieldHelp(string? field)
        {
            var text = field switch
            {
                "Labor" => "أجور الصياغة التي تُحسب على الزبون لكل غرام عند البيع، وتدخل في سعر القطعة.\nإذا كانت قواعد تسعير المصنعية مفعّلة فقد تُطبَّق هي بدلاً منها.",
                "SupplierLabor" => "أجرة الصياغة التي دفعتها للمورد، للتذكير فقط.\nلا تُخصم من الصندوق ولا تؤثر على الحسابات أو سعر البيع.",
                _ => null
            };
            if (text != null)
            {
                MessageBox.Show(text, "توضيح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The constructor selects the first entry, so SelectedGoldSource starts with a value.
        /// </summary>
        public List<string> GoldSources { get; } = new List<string>
        {
            "مشتريات من مورد (جديد)",
            "مشتريات من زبون (كسر)"
        };

        private string _selectedGoldSource;
        public string SelectedGoldSource
        {
            get => _selectedGoldSource;
            set => SetProperty(ref _selectedGoldSource, value);
        }

        /// <summary>
        /// ينظّف اسم الصنف ويترجم الأسماء الإنكليزية المألوفة إلى العربية.
        /// يُرجع نصاً فارغاً للنص التالف أو للأسماء غير المعروفة المكتوبة بحروف لاتينية.
        /// </summary>
        public static string CleanAndTranslateItemType(string? raw)
        {
            // Blank input gives the default type, but corrupt text and unknown Latin names give an
            // empty string. Callers treat an empty result as rejected and then pick a fallback or
            // skip the type.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "خاتم";
            }

            var cleaned = raw.Trim();

            // نصّ تالف من قراءة بترميز خطأ: لا يوجد حرف عربي طبيعي يبدأ بـ � أو ??.
            if (cleaned.Contains('\uFFFD') || cleaned.Contains('?'))
            {
                // Any replacement character or question mark marks the text as corrupt, including
                // a question mark in otherwise valid text.
                return string.Empty;
            }

            // An exact match ignores case, so "rings" and "RINGS" both map to the same entry as
            // "Ring".
            if (EnglishTypeTranslations.TryGetValue(cleaned, out var translated))
            {
                return translated;
            }

            // Falls back to substring matching, where the first key found in dictionary
            // enumeration order wins. Example: "Chain 50cm" contains "Chain" and maps to its
            // Arabic name. Input that contains several keys maps to only one of them.
            foreach (var kvp in EnglishTypeTranslations)
            {
                if (cleaned.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase) ||
                    cleaned.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }

            // اسم غير معروف يحتوي حروفاً لاتينية: يُرفض.
            if (cleaned.Any(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
            {
                // Any Latin letter left after the lookups means the name is rejected.
                return string.Empty;
            }

            // Arabic and other non-Latin text, digits included, is returned trimmed and otherwise
            // unchanged.
            return cleaned;
        }

        /// <summary>
        /// Default types are added first, then the saved list. Both are registered without saving,
        /// so loading never rewrites the file. The saved file also holds the defaults, and
        /// RegisterItemType skips them as duplicates. A missing, unreadable or malformed file
        /// leaves only the defaults.
        /// </summary>
        private void LoadInitialItemTypes()
        {
            ItemTypes.Clear();
            var defaultTypes = new List<string>
            {
                "خاتم", "قلادة", "سوار", "حلق", "طقم", "محبس", "أساور", "مدالية", "بروش", "حزام", "ليرة", "سبيكة", "أخرى"
            };

            foreach (var t in defaultTypes)
            {
                RegisterItemType(t, false);
            }

            try
            {
                if (File.Exists(_customTypesFilePath))
                {
                    var json = File.ReadAllText(_customTypesFilePath, System.Text.Encoding.UTF8);
                    var customTypes = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
                    if (customTypes != null)
                    {
                        foreach (var t in customTypes)
                        {
                            RegisterItemType(t, false);
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// The type is normalized, dropped if that leaves it empty, and added only if no entry
        /// matches it ignoring case. The file is written only when a type is actually added and
        /// saveToFile is true.
        /// </summary>
        public void RegisterItemType(string? type, bool saveToFile = true)
        {
            var clean = CleanAndTranslateItemType(type);

            if (string.IsNullOrWhiteSpace(clean)) return;

            if (!ItemTypes.Any(x => string.Equals(x, clean, StringComparison.OrdinalIgnoreCase)))
            {
                ItemTypes.Add(clean);
                if (saveToFile)
                {
                    SaveCustomItemTypes();
                }
            }
        }

        /// <summary>
        /// Lives in the roaming application data folder of the current Windows user.
        /// </summary>
        private readonly string _customTypesFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DravoVex", "custom_item_types.json");

        /// <summary>
        /// Writes the whole ItemTypes list, defaults included, and creates the folder if needed.
        /// Any I/O or serialization failure is ignored and leaves the list in memory unchanged.
        /// </summary>
        private void SaveCustomItemTypes()
        {
            try
            {
                var dir = Path.GetDirectoryName(_customTypesFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var json = System.Text.Json.JsonSerializer.Serialize(ItemTypes.ToList());
                File.WriteAllText(_customTypesFilePath, json, System.Text.Encoding.UTF8);
            }
            catch {}
        }


        /// <summary>
        /// Order matters here: the gold source is set and the scale subscribed first, and item
        /// types are loaded before SelectedItemType reads the first entry. The dashboard load is
        /// started without awaiting it, and any failure is shown by LoadDashboardAsync itself.
        /// </summary>
        public InventoryCommandCenterViewModel(IMediator mediator, ICurrentUserService currentUserService, IScaleService scaleService, IBarcodePrinterService printerService)
        {
            _selectedGoldSource = GoldSources[0];
            _mediator = mediator;
            _currentUserService = currentUserService;
            _scaleService = scaleService;
            _printerService = printerService;

            // Subscribe to real-time scale weight updates
            _scaleService.OnWeightReceived += OnScaleWeightReceived;
            
            LoadInitialItemTypes();

            Karats = new List<int> { 24, 22, 21, 18 };
            SelectedKarat = 21;
            SelectedItemType = ItemTypes.FirstOrDefault() ?? "خاتم";

            // The constructor returns before the data arrives, so the lists start empty and fill
            // when the load finishes.
            _ = LoadDashboardAsync();
        }

        [ObservableProperty]
        private string _inputBarcode = string.Empty;

        [ObservableProperty]
        private string _inputProductName = string.Empty;

        [ObservableProperty]
        private string _inputSupplier = string.Empty;

        /// <summary>
        /// Defaults to 1, and the save paths reset it to 1 after a successful create or tray
        /// addition.
        /// </summary>
        [ObservableProperty]
        private int _inputPieceCount = 1;

        /// <summary>
        /// Passed to CreateGoldItemCommand and not used by the other save paths.
        /// </summary>
        [ObservableProperty]
        private string _selectedTrayType = "جديد";

        /// <summary>
        /// Replaced with a new collection on every load, which is why ApplyFilter runs after each
        /// load.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<GoldItem> _inventoryList = new();

        [ObservableProperty]
        private ObservableCollection<GoldItem> _bulkItems = new();

        /// <summary>
        /// Filled only by SetMergeSelection, and ExecuteMergeAsync sends the Ids of these items.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<GoldItem> _selectedMergeItems = new();

        [ObservableProperty]
        private string _mergeTargetName = string.Empty;

        [ObservableProperty]
        private string _mergeTargetType = string.Empty;

        /// <summary>
        /// Evaluated when the command framework checks whether it can run, and reads the admin flag
        /// at that moment.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        [ObservableProperty]
        private string _selectedItemType = string.Empty;

        /// <summary>
        /// The same default of 21 is used again by CancelEdit.
        /// </summary>
        [ObservableProperty]
        private int _selectedKarat = 21;

        [ObservableProperty]
        private decimal _inputStoneWeight = 0;

        [ObservableProperty]
        private decimal _inputNetWeight = 0;

        [ObservableProperty]
        private decimal _inputLabor = 0;

        [ObservableProperty]
        private decimal _inputStoneCost = 0;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private bool _isBulkItem;

        /// <summary>
        /// Also set by the SelectedBulkItem setter, and SaveItemAsync uses it to choose the tray
        /// path.
        /// </summary>
        [ObservableProperty]
        private bool _isAssignToTray;

        /// <summary>
        /// Sent only with the create command, and never reset by this class.
        /// </summary>
        [ObservableProperty]
        private decimal _purchaseGoldRate;

        [ObservableProperty]
        private bool _isMergeMode;

        [ObservableProperty]
        private decimal _mergeTotalWeight;

        [ObservableProperty]
        private int _mergeTotalPieces;

        [ObservableProperty]
        private bool _isDeclarationMode;

        [ObservableProperty]
        private string _declarationProductName = string.Empty;

        [ObservableProperty]
        private string _declarationItemType = string.Empty;

        [ObservableProperty]
        private int _declarationKarat = 21;

        [ObservableProperty]
        private decimal _declarationNetWeight = 0;

        [ObservableProperty]
        private int _declarationPieceCount = 1;

        [ObservableProperty]
        private string _declarationNotes = string.Empty;
    }
}
