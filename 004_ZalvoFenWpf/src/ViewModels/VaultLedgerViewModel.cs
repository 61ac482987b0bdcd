/*
 * Edits a spreadsheet-style ledger of gold, USD, IQD and scrap balances, with separate "for us"
 * and "for them" columns, and keeps running totals and net figures. Each row raises change
 * notifications. The view model subscribes to every row it adds to the collection, so any edit,
 * insert or delete recomputes all twelve totals. Loading reads the stored ledger records in
 * DisplayIndex order and builds rows from them. Saving deletes every stored record, writes the
 * current rows back with new sequential indexes, then reloads from storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalvoFen.Wpf.ViewModels
{
    /// <summary>
    /// Editable grid row. Each setter raises PropertyChanged even when the value is unchanged, so
    /// every edit reaches the view model's recalculation.
    /// </summary>
    public class ExcelLedgerRow : INotifyPropertyChanged
    {
        private Guid _dbId;
        /// <summary>
        /// Id of the stored record this row was loaded from. It stays Guid.Empty for rows added in
        /// the grid, and saving does not read it.
        /// </summary>
        public Guid DbId { get => _dbId; set { _dbId = value; OnPropertyChanged(); } }

        private int _displayId;
        /// <summary>
        /// Position shown to the user. After a load it matches the stored DisplayIndex; saving
        /// renumbers rows by their order instead of reading it.
        /// </summary>
        public int DisplayId { get => _displayId; set { _displayId = value; OnPropertyChanged(); } }

        /// <summary>
        /// New rows default to the current local time.
        /// </summary>
        private DateTime _date = DateTime.Now;
        public DateTime Date { get => _date; set { _date = value; OnPropertyChanged(); } }

        private string _transactionType = string.Empty;
        public string TransactionType { get => _transactionType; set { _transactionType = value; OnPropertyChanged(); } }

        private decimal _goldForUs;
        public decimal GoldForUs { get => _goldForUs; set { _goldForUs = value; OnPropertyChanged(); } }

        private decimal _goldForThem;
        public decimal GoldForThem { get => _goldForThem; set { _goldForThem = value; OnPropertyChanged(); } }
        
        private decimal _usdForUs;
        public decimal UsdForUs { get => _usdForUs; set { _usdForUs = value; OnPropertyChanged(); } }

        private decimal _usdForThem;
        public decimal UsdForThem { get => _usdForThem; set { _usdForThem = value; OnPropertyChanged(); } }

        private decimal _iqdForUs;
        public decimal IqdForUs { get => _iqdForUs; set { _iqdForUs = value; OnPropertyChanged(); } }

        private decimal _iqdForThem;
        public decimal IqdForThem { get => _iqdForThem; set { _iqdForThem = value; OnPropertyChanged(); } }

        private decimal _scrapForUs;
        public decimal ScrapForUs { get => _scrapForUs; set { _scrapForUs = value; OnPropertyChanged(); } }

        private decimal _scrapForThem;
        public decimal ScrapForThem { get => _scrapForThem; set { _scrapForThem = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class VaultLedgerViewModel : ObservableObject
    {
        /// <summary>
        /// Set in the constructor. SetProperty raises a change only for a new reference, and the
        /// CollectionChanged handler is attached only to the collection created there.
        /// </summary>
        private ObservableCollection<ExcelLedgerRow> _excelRows = null!;
        public ObservableCollection<ExcelLedgerRow> ExcelRows { get => _excelRows; set => SetProperty(ref _excelRows, value); }

        /// <summary>
        /// Each currency has a "for us" total, a "for them" total and a net value equal to the
        /// first minus the second. All twelve are recomputed together by CalculateTotals.
        /// </summary>
        private decimal _totalGoldForUs;
        public decimal TotalGoldForUs { get => _totalGoldForUs; set => SetProperty(ref _totalGoldForUs, value); }
        private decimal _totalGoldForThem;
        public decimal TotalGoldForThem { get => _totalGoldForThem; set => SetProperty(ref _totalGoldForThem, value); }
        private decimal _netGold;
        public decimal NetGold { get => _netGold; set => SetProperty(ref _netGold, value); }

        private decimal _totalUsdForUs;
        public decimal TotalUsdForUs { get => _totalUsdForUs; set => SetProperty(ref _totalUsdForUs, value); }
        private decimal _totalUsdForThem;
        public decimal TotalUsdForThem { get => _totalUsdForThem; set => SetProperty(ref _totalUsdForThem, value); }
        private decimal _netUsd;
        public decimal NetUsd { get => _netUsd; set => SetProperty(ref _netUsd, value); }

        private decimal _totalIqdForUs;
        public decimal TotalIqdForUs { get => _totalIqdForUs; set => SetProperty(ref _totalIqdForUs, value); }
        private decimal _totalIqdForThem;
        public decimal TotalIqdForThem { get => _totalIqdForThem; set => SetProperty(ref _totalIqdForThem, value); }
        private decimal _netIqd;
        public decimal NetIqd { get => _netIqd; set => SetProperty(ref _netIqd, value); }

        private decimal _totalScrapForUs;
        public decimal TotalScrapForUs { get => _totalScrapForUs; set => SetProperty(ref _totalScrapForUs, value); }
        private decimal _totalScrapForThem;
        public decimal TotalScrapForThem { get => _totalScrapForThem; set => SetProperty(ref _totalScrapForThem, value); }
        private decimal _netScrap;
        public decimal NetScrap { get => _netScrap; set => SetProperty(ref _netScrap, value); }

        private readonly IUnitOfWork _unitOfWork;

        public VaultLedgerViewModel(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            ExcelRows = new ObservableCollection<ExcelLedgerRow>();

            // Subscribes to added rows and unsubscribes from removed ones, so edits inside a row,
            // not only inserts and deletes, update the totals.
            ExcelRows.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (ExcelLedgerRow item in e.NewItems)
                        item.PropertyChanged += Item_PropertyChanged;
                }
                if (e.OldItems != null)
                {
                    foreach (ExcelLedgerRow item in e.OldItems)
                        item.PropertyChanged -= Item_PropertyChanged;
                }
                // Runs on every collection change, including the Reset raised by Clear, when the
                // totals drop to zero.
                CalculateTotals();
            };

            // Started without awaiting; InitialLoadAsync catches load errors, because
            // LoadDataAsync itself does not.
            _ = InitialLoadAsync();
        }

        private async Task InitialLoadAsync()
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                // The second argument passes a context label for the error text.
                System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "VaultLedger.Load"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            CalculateTotals();
        }

        private void CalculateTotals()
        {
            // Guards against the collection property being set to null through its setter.
            if (ExcelRows == null) return;

            TotalGoldForUs = ExcelRows.Sum(x => x.GoldForUs);
            TotalGoldForThem = ExcelRows.Sum(x => x.GoldForThem);
            // Example: gold for us 10.5 and 2 gives 12.5, gold for them 4 gives 4, so NetGold is
            // 8.5. An empty collection gives zero for every total.
            NetGold = TotalGoldForUs - TotalGoldForThem;

            TotalUsdForUs = ExcelRows.Sum(x => x.UsdForUs);
            TotalUsdForThem = ExcelRows.Sum(x => x.UsdForThem);
            NetUsd = TotalUsdForUs - TotalUsdForThem;

            TotalIqdForUs = ExcelRows.Sum(x => x.IqdForUs);
            TotalIqdForThem = ExcelRows.Sum(x => x.IqdForThem);
            NetIqd = TotalIqdForUs - TotalIqdForThem;

            TotalScrapForUs = ExcelRows.Sum(x => x.ScrapForUs);
            TotalScrapForThem = ExcelRows.Sum(x => x.ScrapForThem);
            NetScrap = TotalScrapForUs - TotalScrapForThem;
        }

        [RelayCommand]
        public void DeleteRow(object rowObj)
        {
            // Ignores arguments that are not rows or not in the collection, so a stale command
            // parameter does nothing.
            if (rowObj is ExcelLedgerRow row && ExcelRows.Contains(row))
            {
                ExcelRows.Remove(row);
                // Remove already raises CollectionChanged, so the totals are computed twice here,
                // with the same result.
                CalculateTotals();
            }
        }

        private async Task LoadDataAsync()
        {
            // Ordered by DisplayIndex so rows appear in the order they were saved.
            var records = await _unitOfWork.Repository<ExcelLedgerRecord>().Query().OrderBy(x => x.DisplayIndex).ToListAsync();

            // Makes the changes to the bound collection on the application dispatcher thread. This
            // needs Application.Current to exist.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ExcelRows.Clear();
                
                if (records.Count == 0)
                {
                    // No stored records: start with an opening balance row
                    ExcelRows.Add(new ExcelLedgerRow { DisplayId = 1, Date = DateTime.Now, TransactionType = "رصيد افتتاحي" });
                }
                else
                {
                    foreach (var rec in records)
                    {
                        // The object initializer sets every field before Add, so no row handler
                        // fires yet; totals are recomputed once for each Add through
                        // CollectionChanged.
                        ExcelRows.Add(new ExcelLedgerRow
                        {
                            DbId = rec.Id,
                            DisplayId = rec.DisplayIndex,
                            Date = rec.Date,
                            TransactionType = rec.TransactionType,
                            GoldForUs = rec.GoldForUs,
                            GoldForThem = rec.GoldForThem,
                            UsdForUs = rec.UsdForUs,
                            UsdForThem = rec.UsdForThem,
                            IqdForUs = rec.IqdForUs,
                            IqdForThem = rec.IqdForThem,
                            ScrapForUs = rec.ScrapForUs,
                            ScrapForThem = rec.ScrapForThem
                        });
                    }
                }
            });
        }

        [RelayCommand]
        public async Task SaveChangesAsync()
        {
            try
            {
                var repo = _unitOfWork.Repository<ExcelLedgerRecord>();
                
                // Delete old records to sync
                var existing = await repo.Query().ToListAsync();
                // Saving replaces the stored ledger wholesale instead of matching rows to records
                // by DbId.
                foreach (var record in existing)
                {
                    repo.Delete(record);
                }

                // Add new records
                int index = 1;
                foreach (var row in ExcelRows)
                {
                    var rec = new ExcelLedgerRecord
                    {
                        DisplayIndex = index++,
                        Date = row.Date,
                        TransactionType = row.TransactionType,
                        GoldForUs = row.GoldForUs,
                        GoldForThem = row.GoldForThem,
                        UsdForUs = row.UsdForUs,
                        UsdForThem = row.UsdForThem,
                        IqdForUs = row.IqdForUs,
                        IqdForThem = row.IqdForThem,
                        ScrapForUs = row.ScrapForUs,
                        ScrapForThem = row.ScrapForThem
                    };
                    // New records carry no Id from the row, so each saved row gets a record
                    // separate from the one it was loaded from.
                    await repo.AddAsync(rec);
                }

                // The deletes and adds above are followed by this single save call on the unit of
                // work.
                await _unitOfWork.SaveChangesAsync();
                // The reload also renumbers the displayed rows and resets their DbIds to the
                // stored records.
                await LoadDataAsync(); // reload to restore IDs
                System.Windows.MessageBox.Show("تم حفظ البيانات بنجاح في قاعدة البيانات!", "حفظ التغييرات", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // When an error occurs, the grid rows stay as the user left them, so the save can
                // be retried.
                System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "VaultLedger.Save"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
