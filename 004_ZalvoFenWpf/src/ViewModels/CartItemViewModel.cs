using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels
{
    /// <summary>
    /// نموذج بيانات لعنصر في سلة المشتريات
    /// </summary>
    public partial class CartItemViewModel : ObservableValidator
    {
        // Flag to prevent auto-resetting Labor when it was calculated from Total or entered manually
        public bool IsLaborManuallyEdited { get; set; } = false;

        [ObservableProperty] private string _productName = string.Empty;
        [ObservableProperty] private string _itemType = string.Empty;
        [ObservableProperty] private string _barcode = string.Empty;
        [ObservableProperty] private int _karat;
        [ObservableProperty]
        [Range(0, double.MaxValue, ErrorMessage = "الوزن غير صالح")]
        private decimal _weight;
        [ObservableProperty] private decimal _goldValue;
        [ObservableProperty] private decimal _laborCost;

        [ObservableProperty] private decimal _stoneCost;
        [ObservableProperty] private decimal _profitMargin;
        [ObservableProperty] private decimal _laborAndStones;

        // --- حقول الخصم والتصنيف ---
        [ObservableProperty]
        [Range(0, double.MaxValue, ErrorMessage = "الخصم غير صالح")]
        private decimal _discount;
        [ObservableProperty] private decimal _total;

        /// <summary>
        /// Sets the Total without running the labor-reverse-calc logic in OnTotalChanged.
        /// Use this after SmartCalculatePrice to update the displayed total cleanly.
        /// </summary>
        public void SetTotalSilently(decimal total)
        {
            // Writes the backing field directly so OnTotalChanged never runs. Going through the
            // Total setter would recompute LaborCost from the rounded total and mark the labor as
            // manually edited.
            if (_total != total)
            {
                OnPropertyChanging(nameof(Total));
                _total = total;
                OnPropertyChanged(nameof(Total));
            }
        }

        // --- خصائص القص وإعادة التفصيل (Resizing) ---
        [ObservableProperty] private decimal _resizeLaborCost;
        [ObservableProperty] private decimal _resizeCutWeight;
        [ObservableProperty] private decimal _resizeAddWeight;

        // === حقول دفعات الكسر: ===
        public System.Guid ItemId { get; set; } = System.Guid.Empty;
        public bool IsBulkItem { get; set; } = false;
        public int PiecesSold { get; set; } = 0;
        [ObservableProperty] private int _remainingPieces;
        public int OriginalPieceCount { get; set; } = 0;

        /// <summary>Labor cost the supplier charged (snapshot at receive). Nullable since not every item has one.</summary>
        public decimal? SupplierLaborAmount { get; set; }
        public string? SupplierLaborCurrency { get; set; }
        /// <summary>Display-ready "amount currency" string, or empty when not set.</summary>
        public string SupplierLaborDisplay =>
            Converters.SupplierLaborDisplayConverter.Format(SupplierLaborAmount, SupplierLaborCurrency);

        /// <summary>
        /// Recalculates GoldValue/LaborCost/Total from the current gold price. The configured
        /// labor policy is applied only when applyConfiguredLabor is set and the labor was not
        /// edited manually; otherwise the existing LaborCost is kept.
        /// </summary>
        /// <param name="priceService">خدمة أسعار الذهب</param>
        /// <param name="fixedLabor">أجر ثابت</param>
        /// <param name="enableRules">تفعيل القواعد</param>
        /// <param name="rules">قائمة القواعد</param>
        /// <param name="applyConfiguredLabor">تطبيق الأجر المعتمد</param>
        public async System.Threading.Tasks.Task UpdatePrice(
            IGoldPriceService priceService,
            decimal? fixedLabor,
            bool enableRules,
            List<Domain.Entities.PricingRule> rules,
            bool applyConfiguredLabor = true)
        {
            decimal pricePerGram = await priceService.GetCurrentPricePerGramAsync(Karat).ConfigureAwait(true);

            // حساب قيمة الذهب الصافي وتقريبها
            decimal netWeight = Weight - ResizeCutWeight + ResizeAddWeight;
            GoldValue = Domain.Common.GoldHelper.RoundMonetaryValue(netWeight * pricePerGram, 2);

            decimal targetLabor = LaborCost;

            // 1. Resolve configured labor through the labor pricing policy
            if (applyConfiguredLabor)
            {
                // After a manual or reverse-calculated labor change the policy is not consulted,
                // and the existing LaborCost is kept.
                var resolvedLabor = IsLaborManuallyEdited
                    ? null
                    : Domain.Common.SmartLaborPricingPolicy.ResolveConfiguredLaborPerGram(
                        Weight,
                        netWeight,
                        PiecesSold,
                        Karat,
                        ItemType,
                        fixedLabor,
                        enableRules,
                        rules);

                if (resolvedLabor.HasValue)
                    targetLabor = resolvedLabor.Value;
            }

            // Sets the backing field so OnLaborCostChanging does not run. Going through the
            // property would set IsLaborManuallyEdited and block the configured labor on the next
            // refresh.
            if (_laborCost != targetLabor)
            {
                OnPropertyChanging(nameof(LaborCost));
                _laborCost = targetLabor;
                OnPropertyChanged(nameof(LaborCost));
            }

            // 2. Recalculate labor
            LaborAndStones = Domain.Common.GoldHelper.RoundMonetaryValue((_laborCost * netWeight) + StoneCost + ResizeLaborCost, 2);

            // 3. Recalculate Total
            decimal newTotal = GoldValue + LaborAndStones + ProfitMargin;
            // Capping the discount at the subtotal keeps the total from going below zero. Setting
            // Discount here raises its change notification.
            if (Discount > newTotal) Discount = newTotal; // Safety
            SetTotalSilently(Domain.Common.GoldHelper.RoundMonetaryValue(newTotal - Discount, 2));
        }

        // أي تعديل يدوي للأجرة يمنع تطبيق الأجر المعتمد لاحقاً
        partial void OnLaborCostChanging(decimal value) => IsLaborManuallyEdited = true;

        // عند تعديل الأجرة يدوياً، يعاد حساب المصنعية والإجمالي
        partial void OnLaborCostChanged(decimal value)
        {
            // A negative entry is clamped to 0 here, but LaborCost has already notified the UI
            // with the negative value.
            _laborCost = Math.Max(0m, value);
            decimal netWeight = Weight - ResizeCutWeight + ResizeAddWeight;
            LaborAndStones = Domain.Common.GoldHelper.RoundMonetaryValue((_laborCost * netWeight) + StoneCost + ResizeLaborCost, 2);

            decimal newTotal = GoldValue + LaborAndStones + ProfitMargin;
            if (Discount > newTotal) Discount = newTotal; // Safety
            SetTotalSilently(Domain.Common.GoldHelper.RoundMonetaryValue(newTotal - Discount, 2));
        }

        // عند إدخال المجموع الكلي (Total) يدوياً، نعكس عملية الحساب لنجد تكلفة الأجرة المكافئة
        partial void OnTotalChanged(decimal value)
        {
            // حساب الوزن الصافي بعد خصم القص
            decimal netWeight = Weight - ResizeCutWeight + ResizeAddWeight;

            // With zero or negative net weight the labor rate cannot be recovered, so a typed
            // total is kept as it is and the labor fields stay unchanged.
            if (netWeight <= 0) return;

            // المعادلة العكسية:
            // Total = GoldValue + StoneCost + ProfitMargin + ResizeLabor + (LaborCost * NetWeight) - Discount
            // => LaborCost = (Total + Discount - GoldValue - StoneCost - ProfitMargin - ResizeLabor) / NetWeight

            decimal calculatedNetLaborPerGram = (value + Discount - GoldValue - StoneCost - ProfitMargin - ResizeLaborCost) / netWeight;

            // نمنع القيمة من أن تكون سالبة.
            // إذا كان الخصم كبيراً جداً، قد تأتي النتيجة سالبة.
            // في هذه الحالة نعتبر أن اجور الصياغة هي 0 (أي كل المبلغ المدفوع هو ثمن ذهب + خصم)
            if (calculatedNetLaborPerGram < 0)
            {
                calculatedNetLaborPerGram = 0;
            }

            // Writes the backing field so the generated LaborCost setter is skipped, which keeps
            // OnLaborCostChanged from recomputing the total and setting it again. The result is
            // not rounded, so LaborCost can hold many decimals.
            _laborCost = calculatedNetLaborPerGram;
            _laborAndStones = Domain.Common.GoldHelper.RoundMonetaryValue((_laborCost * netWeight) + StoneCost + ResizeLaborCost, 2);
            IsLaborManuallyEdited = true; // prevent UpdatePrice from overriding labor
            OnPropertyChanged(nameof(LaborCost));
            OnPropertyChanged(nameof(LaborAndStones));
        }
    }
}
