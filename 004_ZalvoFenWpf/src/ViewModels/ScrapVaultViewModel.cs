/*
 * Backs a scrap-gold vault screen: it loads the vault balances, the transaction history, purchase
 * items not yet converted and bulk inventory items through mediator queries, then converts a
 * chosen weight of scrap into an inventory item. Each load replaces the collections and rebuilds
 * their filtered views, and the two filter texts re-run those filters as the user types. Selecting
 * a purchase item prefills the conversion fields. A conversion is checked against the selected
 * purchase or the vault balance, sent as a command, announced as a chat message, and followed by
 * clearing the inputs and a full reload.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Application.Features.ScrapVault;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class ScrapVaultViewModel : ObservableObject
    {
        /// <summary>
        /// Injected services: the mediator carries every query and the conversion command, the bot
        /// service sends the success notice, and the user service gates the conversion command.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly ITelegramBotService _telegramBotService;
        private readonly ICurrentUserService _currentUserService;

        [ObservableProperty]
        private ObservableCollection<ScrapVaultBalanceDto> _balances = new();

        [ObservableProperty]
        private ObservableCollection<ScrapVaultTransactionDto> _transactions = new();

        /// <summary>
        /// Stays null until LoadDataAsync assigns the view, which is why the filter-change handlers
        /// use a null-conditional Refresh.
        /// </summary>
        private ICollectionView _transactionsView = null!;

        /// <summary>
        /// Uses SetProperty so bindings pick up each new view object that a reload creates.
        /// </summary>
        public ICollectionView TransactionsView
        {
            get => _transactionsView;
            set => SetProperty(ref _transactionsView, value);
        }

        [ObservableProperty]
        private ObservableCollection<UnconvertedPurchaseItemDto> _unconvertedPurchases = new();

        private ICollectionView _unconvertedPurchasesView = null!;

        public ICollectionView UnconvertedPurchasesView
        {
            get => _unconvertedPurchasesView;
            set => SetProperty(ref _unconvertedPurchasesView, value);
        }

        [ObservableProperty]
        private UnconvertedPurchaseItemDto? _selectedPurchaseItem;

        /// <summary>
        /// Copies weight, karat and type from the chosen purchase into the conversion fields;
        /// setting the selection to null leaves those fields as they are.
        /// </summary>
        partial void OnSelectedPurchaseItemChanged(UnconvertedPurchaseItemDto? value)
        {
            if (value != null)
            {
                ConvertWeight = value.Weight;
                ConvertKarat = value.Karat;
                ConvertItemType = value.ItemType;
            }
        }

        [ObservableProperty]
        private string _transactionsFilterText = string.Empty;

        partial void OnTransactionsFilterTextChanged(string value)
        {
            // Refresh makes the view call FilterTransactions again for every row, so the list
            // follows the text as it is typed.
            TransactionsView?.Refresh();
        }

        [ObservableProperty]
        private string _unconvertedFilterText = string.Empty;

        partial void OnUnconvertedFilterTextChanged(string value)
        {
            UnconvertedPurchasesView?.Refresh();
        }

        [ObservableProperty]
        private string _convertProductName = string.Empty;

        /// <summary>
        /// Starts at 21 and is not cleared after a conversion, so the last karat used carries over
        /// to the next one.
        /// </summary>
        [ObservableProperty]
        private int _convertKarat = 21;

        [ObservableProperty]
        private decimal _convertWeight;

        [ObservableProperty]
        private string _convertItemType = string.Empty;

        [ObservableProperty]
        private decimal _convertLaborCost;

        [ObservableProperty]
        private ObservableCollection<GoldItem> _bulkItems = new();

        [ObservableProperty]
        private GoldItem? _selectedBulkItem;

        public ScrapVaultViewModel(
            IMediator mediator,
            ITelegramBotService telegramBotService,
            ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;

            // Started without awaiting, so the constructor returns before the data arrives;
            // failures land in the catch inside LoadDataAsync and are shown in a message box.
            _ = LoadDataAsync();
        }

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                // The queries run one after another; if one throws, the later collections keep
                // their previous contents while the earlier ones are already replaced.
                var balancesList = await _mediator.Send(new GetScrapVaultBalancesQuery());
                Balances = new ObservableCollection<ScrapVaultBalanceDto>(balancesList);

                var transactionsList = await _mediator.Send(new GetScrapVaultHistoryQuery());
                Transactions = new ObservableCollection<ScrapVaultTransactionDto>(transactionsList);
                // The default view is tied to a single collection instance, so it must be fetched
                // again and given its filter each time the collection is replaced.
                TransactionsView = CollectionViewSource.GetDefaultView(Transactions);
                TransactionsView.Filter = FilterTransactions;

                var unconvertedPurchasesList = await _mediator.Send(new GetUnconvertedPurchasesQuery());
                UnconvertedPurchases = new ObservableCollection<UnconvertedPurchaseItemDto>(unconvertedPurchasesList);
                UnconvertedPurchasesView = CollectionViewSource.GetDefaultView(UnconvertedPurchases);
                UnconvertedPurchasesView.Filter = FilterUnconvertedPurchases;

                // The query asks only for bulk items; the meaning of the three positional
                // arguments is defined by the query type.
                var bulkItemsList = await _mediator.Send(new GetFilteredInventoryQuery(null, (LocationStatus?)null, false)
                {
                    IncludeOnlyBulk = true
                });
                BulkItems = new ObservableCollection<GoldItem>(bulkItemsList);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UserErrorMessages.From(ex, "ScrapVault"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Accepts every transaction when the filter text is blank. Otherwise it matches the
        /// trimmed text, ignoring case, against the type or the reference, treating null fields as
        /// no match.
        /// </summary>
        private bool FilterTransactions(object obj)
        {
            if (obj is not ScrapVaultTransactionDto transaction)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(TransactionsFilterText))
            {
                return true;
            }

            var filter = TransactionsFilterText.Trim();
            // The weight is formatted with three decimals in the current culture, so in a culture
            // that uses a dot, 12.5 becomes "12.500", which the filters "12.5" or "500" both
            // match.
            return (transaction.TransactionType?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (transaction.Reference?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   transaction.Weight.ToString("N3").Contains(filter);
        }

        private bool FilterUnconvertedPurchases(object obj)
        {
            if (obj is not UnconvertedPurchaseItemDto purchase)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(UnconvertedFilterText))
            {
                return true;
            }

            var filter = UnconvertedFilterText.Trim();
            // Matches on supplier, item type, invoice number or formatted weight, using the same
            // rules as the transaction filter.
            return (purchase.SupplierName?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (purchase.ItemType?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (purchase.InvoiceNumber?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   purchase.Weight.ToString("N3").Contains(filter);
        }

        /// <summary>
        /// Read when the command asks whether it can run, so non-admin users cannot trigger the
        /// conversion.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task ConvertToUsedGoldAsync()
        {
            // The checks run in order: positive weight, then name, then type. The first failure
            // shows a warning and stops before any command is sent.
            if (ConvertWeight <= 0)
            {
                MessageBox.Show("الرجاء إدخال وزن صحيح.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(ConvertProductName))
            {
                MessageBox.Show("الرجاء إدخال اسم القطعة المستعملة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(ConvertItemType))
            {
                MessageBox.Show("الرجاء إدخال نوع القطعة المستعملة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With a purchase selected, the weight cap is that item's weight. Without a selection,
            // the cap is the vault balance for the chosen karat.
            if (SelectedPurchaseItem != null)
            {
                if (ConvertWeight > SelectedPurchaseItem.Weight)
                {
                    MessageBox.Show($"لا يمكن تحويل وزن ({ConvertWeight} غرام) أكبر من وزن القطعة المشتراة ({SelectedPurchaseItem.Weight} غرام).", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                var purityVal = GoldHelper.GetPurity(ConvertKarat);
                // The balance row must match both karat and derived purity. If no row matches, the
                // available weight is 0 and any positive weight is refused. For example, a
                // 21-karat balance of 40 g rejects a request for 45 g.
                var bal = Balances.FirstOrDefault(b => b.Karat == ConvertKarat && b.Purity == purityVal);
                decimal availableBal = bal?.TotalWeight ?? 0;
                if (ConvertWeight > availableBal)
                {
                    MessageBox.Show($"الوزن المطلوب تحويله ({ConvertWeight} غرام) يتجاوز الرصيد المتاح في خزنة الكسر لهذا العيار ({availableBal} غرام).", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            try
            {
                // Either id may be null; both are passed as they are, so the command receives
                // whichever links were selected.
                var purchaseId = SelectedPurchaseItem?.ItemId;
                var bulkItemId = SelectedBulkItem?.Id;
                var purity = GoldHelper.GetPurity(ConvertKarat);

                var cmd = new ConvertScrapToInventoryCommand(
                    ConvertProductName,
                    ConvertKarat,
                    purity,
                    ConvertWeight,
                    ConvertItemType,
                    ConvertLaborCost,
                    purchaseId,
                    bulkItemId);

                var success = await _mediator.Send(cmd);

                // When the command returns false, nothing is shown and the inputs stay filled, so
                // the user can retry.
                if (success)
                {
                    var msg = $"🔥 <b>عملية صهر وتحويل (كسر إلى ذهب)</b>\n" +
                              $"اسم القطعة: <b>{ConvertProductName}</b>\n" +
                              $"النوع: {ConvertItemType}\n" +
                              $"الوزن: <code>{ConvertWeight:N2}g</code> (عيار {ConvertKarat})\n" +
                              $"أجور الصياغة: <code>{ConvertLaborCost:N0} د.ع</code>";
                    // The chat message is sent before the confirmation; if sending throws, it is
                    // ignored, since the conversion already succeeded, and the inputs are reset.
                    try { await _telegramBotService.SendMessageAsync(msg); } catch (Exception) { }

                    MessageBox.Show("تم تحويل القطعة إلى المخزن بنجاح وتم توليد باركود لها.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Reset inputs
                    ConvertProductName = string.Empty;
                    ConvertWeight = 0;
                    ConvertItemType = string.Empty;
                    ConvertLaborCost = 0;
                    // Cleared after the fields, so the selection-change handler does nothing on
                    // null and leaves the reset values in place.
                    SelectedPurchaseItem = null;
                    SelectedBulkItem = null;

                    // Reloads everything so the balances, history and unconverted list reflect the
                    // conversion just made.
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures from the command or the reload are turned into a user-facing message
                // here instead of being thrown further.
                MessageBox.Show(UserErrorMessages.From(ex, "ScrapVault"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
