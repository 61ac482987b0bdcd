/*
 * Holds one editable payment line as MVVM toolkit observable properties for binding, with range
 * validation that rejects negative weight or amount.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class PaymentLineViewModel : ObservableValidator
    {
        public string LineType { get; set; } = "ScrapPayment";
        
        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        [Range(0, double.MaxValue, ErrorMessage = "الوزن غير صالح")]
        private decimal _weight;

        [ObservableProperty]
        private int _karat = 21;

        [ObservableProperty]
        private decimal _pricePerGram;

        [ObservableProperty]
        [Range(0, double.MaxValue, ErrorMessage = "المبلغ غير صالح")]
        private decimal _amount;

        [ObservableProperty]
        private decimal _exchangeRate = 1500m; // Default value

        [ObservableProperty]
        private string _currencyCode = "USD"; // Default value

        public string KaratDisplay
        {
            get
            {
                // Only ScrapPayment lines show a karat, so Karat 18 gives "18K"; any other
                // LineType shows a dash whatever Karat holds.
                if (LineType == "ScrapPayment")
                    return $"{Karat}K";
                return "—";
            }
        }
    }
}
