/*
 * Backs a customer-picker dialog. It loads every customer ledger and works out each customer's
 * receivable balance in IQD, USD and gold from journal lines, then shows the list through a
 * filtered collection view. From there the user can confirm a choice, cancel, add a customer or
 * edit a note. `_allCustomers` is the shared state: `LoadAsync` replaces its contents at
 * construction and after each note save or new customer, and `CustomersView` reflects those
 * changes. A result is signalled by setting `SelectedCustomer` first and then `CloseRequested`.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

namespace ZalvoFen.Wpf.ViewModels
{
    public class CustomerSelectionViewModel : ObservableObject
    {
        /// <summary>
        /// Account code used to find the chart-of-accounts row whose journal lines make up customer
        /// balances.
        /// </summary>
        private const string CustomersAccountCode = ZalvoFen.Application.Features.Accounting.AccountCodes.AccountsReceivable;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMessageBoxService _messageBox;
        /// <summary>
        /// Single backing list for `CustomersView`, so adding or clearing items here updates what
        /// the filtered view shows.
        /// </summary>
        private readonly ObservableCollection<CustomerWithBalanceDto> _allCustomers = new();
        private string _searchText = string.Empty;
        private CustomerWithBalanceDto? _selectedItem;
        private bool _closeRequested;

        // Input-dialog seams (default = the real modal dialogs). Returning null means cancel.
        public Func<string, string, string?> AskText { get; set; } = (prompt, title) =>
        {
            var dialog = new InputDialog(prompt, title);
            return dialog.ShowDialog() == true ? dialog.InputValue : null;
        };

        public Func<string?, string?> AskNote { get; set; } = current => NoteDialog.Ask(current);

        public CustomerSelectionViewModel(IUnitOfWork unitOfWork, IMessageBoxService messageBox)
        {
            _unitOfWork = unitOfWork;
            _messageBox = messageBox;

            // `GetDefaultView` returns the shared default view of this collection, so this filter
            // also applies to any other binding on the same collection.
            CustomersView = CollectionViewSource.GetDefaultView(_allCustomers);
            CustomersView.Filter = FilterCustomer;

            LoadCommand = new AsyncRelayCommand(LoadAsync);
            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(() => CloseRequested = true);
            AddNewCustomerCommand = new AsyncRelayCommand(AddNewCustomerAsync);
            EditNoteCommand = new AsyncRelayCommand(EditNoteAsync);

            // Starts the load without awaiting it, so the constructor returns before any customers
            // appear; `LoadAsync` catches and reports its own errors.
            LoadCommand.Execute(null);
        }

        public ICollectionView CustomersView { get; }
        public CustomerLedger? SelectedCustomer { get; private set; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Refresh only on a real change: each refresh runs `FilterCustomer` over every
                // loaded item.
                if (SetProperty(ref _searchText, value))
                {
                    CustomersView.Refresh();
                }
            }
        }

        public CustomerWithBalanceDto? SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public bool CloseRequested
        {
            get => _closeRequested;
            // Set by cancel, by confirm and by a successful add; nothing here sets it back to
            // false.
            private set => SetProperty(ref _closeRequested, value);
        }

        public IAsyncRelayCommand LoadCommand { get; }
        public IRelayCommand ConfirmCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IAsyncRelayCommand AddNewCustomerCommand { get; }
        public IAsyncRelayCommand EditNoteCommand { get; }

        /// <summary>Note of a loaded customer, if tracked.</summary>
        public string? NoteOf(string customerName) =>
            _allCustomers.FirstOrDefault(c => c.CustomerName == customerName)?.Notes;

        private bool FilterCustomer(object? obj)
        {
            // A blank or whitespace search shows everyone. Otherwise a search of "07" keeps a
            // customer whose phone contains "07" even if the name does not.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            return obj is CustomerWithBalanceDto dto &&
                   ((dto.CustomerName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (dto.PhoneNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        private async Task LoadAsync()
        {
            try
            {
                var customers = (await _unitOfWork.Repository<CustomerLedger>().GetAllAsync()).ToList();
                var allCustomers = customers.Select(c => new CustomerWithBalanceDto { Customer = c }).ToList();

                // If this account is missing, no balances are computed and every customer keeps
                // the DTO's default balance values.
                var account = await _unitOfWork.Repository<ChartOfAccount>()
                    .Query().FirstOrDefaultAsync(a => a.AccountCode == CustomersAccountCode);
                if (account != null)
                {
                    // Groups the receivable lines by customer id and nets debit minus credit per
                    // currency. For example, IQD debits of 100 and credits of 30 give 70.
                    var balances = await _unitOfWork.Repository<JournalEntryLine>()
                        .Query()
                        .Where(x => x.AccountId == account.Id && x.EntityId != null)
                        .GroupBy(x => x.EntityId)
                        .Select(g => new
                        {
                            CustomerId = g.Key!.Value,
                            BalanceIQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                            BalanceUSD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                            BalanceGold = g.Sum(x => x.DebitGold - x.CreditGold)
                        })
                        .ToDictionaryAsync(c => c.CustomerId);

                    foreach (var dto in allCustomers)
                    {
                        // Customers with no journal lines are absent from the dictionary and keep
                        // default balances.
                        if (balances.TryGetValue(dto.Customer.Id, out var bal))
                        {
                            dto.CurrentBalanceIQD = bal.BalanceIQD;
                            dto.CurrentBalanceUSD = bal.BalanceUSD;
                            dto.CurrentBalanceGold = bal.BalanceGold;
                        }
                    }
                }

                // The list is replaced only after every query has succeeded, so a failed load
                // leaves the previous list on screen.
                _allCustomers.Clear();
                foreach (var c in allCustomers) _allCustomers.Add(c);
            }
            catch (Exception ex)
            {
                _messageBox.ShowError(UserErrorMessages.From(ex), "خطأ");
            }
        }

        private void Confirm()
        {
            if (SelectedItem == null)
            {
                _messageBox.ShowWarning("الرجاء تحديد زبون من القائمة أولاً.", "تنبيه");
                return;
            }
            // Set before `CloseRequested` so that anything reacting to the close already sees the
            // chosen customer.
            SelectedCustomer = SelectedItem.Customer;
            CloseRequested = true;
        }

        private async Task EditNoteAsync()
        {
            if (SelectedItem == null)
            {
                _messageBox.ShowWarning("الرجاء تحديد زبون من القائمة أولاً.", "تنبيه");
                return;
            }

            // Keep the id: `LoadAsync` rebuilds every DTO, so the old `SelectedItem` object would
            // be stale, and the new one is found again by this id.
            var customerId = SelectedItem.Customer.Id;
            var newNote = AskNote(SelectedItem.Notes);
            // Only null means cancel; any other string is passed to `SaveAsync`, including an
            // empty one.
            if (newNote == null) return; // cancelled

            try
            {
                var saved = await CustomerNotes.SaveAsync(_unitOfWork, customerId, newNote);
                // A false result means the customer was not found, so the list is not reloaded.
                if (!saved)
                {
                    _messageBox.ShowWarning("العميل غير موجود.", "تنبيه");
                    return;
                }

                await LoadAsync();
                SelectedItem = _allCustomers.FirstOrDefault(c => c.Customer.Id == customerId);
            }
            catch (Exception ex)
            {
                _messageBox.ShowError(UserErrorMessages.From(ex), "خطأ");
            }
        }

        private async Task AddNewCustomerAsync()
        {
            string? name = AskText("أدخل اسم الزبون الجديد:", "زبون جديد");
            // A null or blank name ends the command; a cancelled phone prompt becomes an empty
            // phone number.
            if (string.IsNullOrWhiteSpace(name)) return;

            string phone = AskText("أدخل رقم هاتف الزبون (اختياري):", "رقم الهاتف") ?? string.Empty;

            // The case-insensitive duplicate check uses only the loaded list and runs after both
            // prompts; names are compared exactly as typed, without trimming.
            if (_allCustomers.Any(c => string.Equals(c.CustomerName, name, StringComparison.OrdinalIgnoreCase)))
            {
                _messageBox.ShowWarning("هذا الزبون موجود مسبقاً!", "تنبيه");
                return;
            }

            // A cancelled note dialog gives null, which is passed to the constructor unchanged.
            var note = AskNote(null);

            try
            {
                var newCustomer = new CustomerLedger(name, phone, "", 5000000m, "IQD", 0m, 0m, true, 0m, note);
                await _unitOfWork.Repository<CustomerLedger>().AddAsync(newCustomer);
                await _unitOfWork.SaveChangesAsync();

                // The list is reloaded before closing, but the result is the entity that was just
                // added, not its reloaded copy.
                await LoadAsync();
                SelectedCustomer = newCustomer;
                CloseRequested = true;
            }
            catch (Exception ex)
            {
                _messageBox.ShowError(UserErrorMessages.From(ex), "خطأ");
            }
        }
    }
}
