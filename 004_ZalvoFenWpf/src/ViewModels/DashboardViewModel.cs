/*
 * Shows a dashboard of today's figures and a profit-and-loss summary for a chosen date range. Each
 * section is filled by sending a query through MediatR and copying the result's fields onto
 * observable properties. Bindings refresh through change notifications. The dashboard loads once
 * when the view model is built, and the profit-and-loss figures load only when their command runs.
 * Any exception during a load shows a message box and leaves the current values unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Reports;
using System.Collections.ObjectModel;
using System.Windows;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in the constructor and used to send both report queries.
        /// </summary>
        private readonly IMediator _mediator;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property that raises
        /// PropertyChanged. The hand-written properties below do the same through SetProperty.
        /// </summary>
        [ObservableProperty]
        private decimal _vaultBalance;

        [ObservableProperty]
        private decimal _todaySales;

        [ObservableProperty]
        private int _itemsInStore;

        [ObservableProperty]
        private decimal _todayExpenses;

        [ObservableProperty]
        private decimal _todayGoldBought;

        [ObservableProperty]
        private decimal _todayGoldSold;

        private decimal _todayScrapBoughtWeight;
        public decimal TodayScrapBoughtWeight { get => _todayScrapBoughtWeight; set => SetProperty(ref _todayScrapBoughtWeight, value); }

        private decimal _todayScrapBought21K;
        public decimal TodayScrapBought21K { get => _todayScrapBought21K; set => SetProperty(ref _todayScrapBought21K, value); }

        private decimal _todayStoreSoldWeight;
        public decimal TodayStoreSoldWeight { get => _todayStoreSoldWeight; set => SetProperty(ref _todayStoreSoldWeight, value); }

        private decimal _todayStoreSold21K;
        public decimal TodayStoreSold21K { get => _todayStoreSold21K; set => SetProperty(ref _todayStoreSold21K, value); }

        [ObservableProperty]
        private decimal _netGoldMovement;

        /// <summary>
        /// Both collections are replaced with a new instance on every dashboard load rather than
        /// cleared, so the property change tells bindings to pick up the new list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DailySalesPoint> _weeklySalesChart = new();

        [ObservableProperty]
        private ObservableCollection<string> _alerts = new();

        // --- Profit & Loss Filters & Data ---

        [ObservableProperty]
        private decimal _totalSalesRevenue;
        [ObservableProperty]
        private decimal _totalPurchaseCosts;
        [ObservableProperty]
        private decimal _totalExpensesAmount;
        [ObservableProperty]
        private decimal _totalLaborRevenue;
        
        /// <summary>
        /// Like OtherRevenue, this is filled only by LoadProfitLossAsync.
        /// </summary>
        private decimal _repairRevenue;
        public decimal RepairRevenue { get => _repairRevenue; set => SetProperty(ref _repairRevenue, value); }

        private decimal _otherRevenue;
        public decimal OtherRevenue { get => _otherRevenue; set => SetProperty(ref _otherRevenue, value); }

        [ObservableProperty]
        private decimal _netProfit;

        /// <summary>
        /// Together with PlEndDate, this is the profit-and-loss range. It has no default until the
        /// constructor sets it.
        /// </summary>
        [ObservableProperty]
        private DateTime _plStartDate;

        [ObservableProperty]
        private DateTime _plEndDate;

        public DashboardViewModel(IMediator mediator)
        {
            _mediator = mediator;
            // The start defaults to day 1 of the current month. The time part is zero.
            PlStartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // The end defaults to the current time. The time part is dropped when the query is
            // built.
            PlEndDate = DateTime.Now;
            // The returned task is discarded, so construction does not wait. The properties update
            // whenever the query completes.
            _ = LoadDashboardAsync(); // Initial Load
        }

        /// <summary>
        /// The toolkit generates LoadDashboardCommand from this method, with the Async suffix
        /// removed from the name.
        /// </summary>
        [RelayCommand]
        public async Task LoadDashboardAsync()
        {
            try
            {
                var query = new GetDashboardQuery();
                // If Send throws, none of the assignments below run, so no fields are partly
                // updated from this call.
                var result = await _mediator.Send(query);

                VaultBalance = result.VaultBalance;
                TodaySales = result.TodaySales;
                ItemsInStore = result.ItemsInStore;
                TodayExpenses = result.TodayExpenses;
                TodayGoldBought = result.TodayGoldBought;
                TodayGoldSold = result.TodayGoldSold;
                NetGoldMovement = result.NetGoldMovement;
                TodayScrapBoughtWeight = result.TodayScrapBoughtWeight;
                TodayScrapBought21K = result.TodayScrapBought21K;
                TodayStoreSoldWeight = result.TodayStoreSoldWeight;
                TodayStoreSold21K = result.TodayStoreSold21K;

                WeeklySalesChart = new ObservableCollection<DailySalesPoint>(result.WeeklySalesChart);
                Alerts = new ObservableCollection<string>(result.Alerts);
            }
            catch (Exception)
            {
                // Show user-friendly message
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }

        /// <summary>
        /// Generates LoadProfitLossCommand. It is not called from the constructor, so these totals
        /// stay zero until the command runs.
        /// </summary>
        [RelayCommand]
        public async Task LoadProfitLossAsync()
        {
            try
            {
                // Explicitly set DateTimeKind to Unspecified so the selected dates are treated as local dates.
                var query = new GetProfitLossReportQuery(
                    DateTime.SpecifyKind(PlStartDate.Date, DateTimeKind.Unspecified),
                    DateTime.SpecifyKind(PlEndDate.Date, DateTimeKind.Unspecified));

                var result = await _mediator.Send(query);

                TotalSalesRevenue = result.TotalSalesRevenue;
                TotalPurchaseCosts = result.TotalPurchaseCosts;
                // The result's TotalExpenses maps to TotalExpensesAmount.
                TotalExpensesAmount = result.TotalExpenses;
                TotalLaborRevenue = result.TotalLaborRevenue;
                RepairRevenue = result.RepairRevenue;
                OtherRevenue = result.OtherRevenue;
                NetProfit = result.NetProfit;
            }
            catch (Exception)
            {
                // Show user-friendly message
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }
    }
}
