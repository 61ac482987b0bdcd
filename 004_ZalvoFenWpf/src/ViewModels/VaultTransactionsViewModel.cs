/*
 * Loads cash-box movements through MediatR into an observable collection and exposes a filtered
 * view of it for binding. The constructor starts the load without awaiting it. Each load replaces
 * Transactions, takes the default collection view of the new collection and attaches
 * FilterTransactions. Any exception is written to a log file instead of propagating. Changing the
 * filter text refreshes the view so the predicate runs again.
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
using ZalvoFen.Application.Features.Reports;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class VaultTransactionsViewModel : ObservableObject
    {
        private readonly IMediator _mediator;
        
        [ObservableProperty]
        private ObservableCollection<VaultTransactionDto> _transactions = new();
        
        [ObservableProperty]
        private string _transactionsFilterText = string.Empty;
        
        private ICollectionView? _transactionsView;
        public ICollectionView? TransactionsView
        {
            get => _transactionsView;
            set => SetProperty(ref _transactionsView, value);
        }
        
        public VaultTransactionsViewModel(IMediator mediator)
        {
            _mediator = mediator;
            // The task is discarded. Errors are caught and logged inside LoadTransactionsAsync, so
            // nothing surfaces to the caller.
            _ = LoadTransactionsAsync();
        }

        [RelayCommand]
        public async Task LoadTransactionsAsync()
        {
            try
            {
                // Every cash-box movement (accounts 1100/1101) from the journal, newest first,
                // with the IQD amount signed by direction.
                var lines = await _mediator.Send(new GetVaultTransactionsQuery(DateTime.MinValue, DateTime.MaxValue, TransactionTypeFilter.All));
                Transactions = new ObservableCollection<VaultTransactionDto>(
                    lines.Select(x => new VaultTransactionDto(x.Date, x.Direction, x.Amount, x.Description)));

                // Every reload builds a new collection, so the view has to be fetched again and
                // the filter re-attached. The previous view still points at the old collection.
                TransactionsView = CollectionViewSource.GetDefaultView(Transactions);
                TransactionsView.Filter = FilterTransactions;
            }
            catch (System.Exception ex) 
            {
                // On failure, Transactions and TransactionsView keep whatever the last successful
                // load produced.
                Helpers.ApplicationDataPaths.AppendLog("vault_error.txt", $"LoadTransactions Error: {ex.Message}\n");
            }
        }

        private bool FilterTransactions(object obj)
        {
            if (obj is not VaultTransactionDto t) return false;
            if (string.IsNullOrWhiteSpace(TransactionsFilterText)) return true;
            
            var query = TransactionsFilterText.Trim();
            // A row matches if the query appears, case-insensitively, in its type or description.
            // It also matches on Amount formatted as "N0" with the current culture's group
            // separators. Under en-US, 1500000 becomes "1,500,000", so "500,000" matches it but
            // "1500000" does not.
            return (t.TransactionType?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                   (t.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) == true) ||
                   t.Amount.ToString("N0").Contains(query);
        }

        /// <summary>
        /// The ObservableProperty generator calls this after the filter text changes. Before the
        /// first successful load, TransactionsView is null and nothing happens.
        /// </summary>
        partial void OnTransactionsFilterTextChanged(string value)
        {
            TransactionsView?.Refresh();
        }
    }
}
