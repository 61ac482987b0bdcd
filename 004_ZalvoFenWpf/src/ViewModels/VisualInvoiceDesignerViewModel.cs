/*
 * View model for an invoice layout designer in which each printable field is a box placed in
 * millimetres on a page of chosen size. The constructor builds sample invoice data and the logo
 * image, then loads the saved template. That load creates one DesignerElementViewModel per key in
 * InvoiceTemplateKeys.All, clears IsDirty and only then subscribes the handler that marks later
 * changes as unsaved. Element edits arrive through Element_PropertyChanged, which marks the design
 * dirty and rebuilds the table preview. The view calls Move, Resize and Snap for drag handles, and
 * BuildTemplate gathers all state into one InvoiceTemplate that both Save and TestPrint use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Wpf.Services;
using Microsoft.Win32;

namespace ZalvoFen.Wpf.ViewModels
{
    /// <summary>
    /// محرك مصمم الفواتير.
    /// صفحة حرّة ثنائية الأبعاد بالمليمتر: واجهة السحب والإفلات،
    /// عرض مطابق للطباعة، وحفظ التصميم ووضع الطباعة الافتراضي أو الحر.
    /// </summary>
    public partial class VisualInvoiceDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Smallest width or height Resize allows for an element. Six times this value, 30 mm, is
        /// the floor for each page side.
        /// </summary>
        private const double MinSizeMm = 5;

        /// <summary>
        /// Sample invoice that fills element previews and table rows and is printed by TestPrint.
        /// TestPrint overwrites its PrintTime on each run.
        /// </summary>
        private readonly InvoicePrintData _sample;
        /// <summary>
        /// Logo decoded once from the constructor argument and handed only to the element whose key
        /// is "Logo".
        /// </summary>
        private readonly ImageSource? _logo;

        public VisualInvoiceDesignerViewModel(
            string? storeName = null,
            string? invoiceNote = null,
            string? cashierName = null,
            string? phone = null,
            string? address = null,
            string? logoBase64 = null)
        {
            _sample = InvoicePrintData.Sample(storeName, invoiceNote, cashierName, phone, address, logoBase64);
            _logo = InvoiceTemplateStore.LoadImageFromBase64(logoBase64);

            // Loading runs property setters, so IsDirty is reset afterwards to open the designer
            // in a saved state.
            LoadTemplate(InvoiceTemplateStore.Load());
            IsDirty = false;

            // Subscribed after loading so that loading itself does not count as an edit.
            PropertyChanged += (_, e) =>
            {
                // These names are view state or derived values that never reach the saved
                // template. Excluding IsDirty also stops the handler from re-entering when it sets
                // IsDirty below. Every other notification, including derived ones such as
                // PageWidthDip or HasBackground, marks the design unsaved.
                if (e.PropertyName is nameof(SelectedElement) or nameof(IsDirty) or nameof(Zoom)
                    or nameof(HasSelection) or nameof(PrintModeHint))
                {
                    return;
                }

                IsDirty = true;
            };
        }

        /// <summary>
        /// Display label and icon per template key. LoadTemplate indexes this for every key in
        /// InvoiceTemplateKeys.All, so a key missing here throws KeyNotFoundException during load.
        /// </summary>
        private static readonly Dictionary<string, (string Label, string Icon)> Labels = new()
        {
            ["InvoiceNumber"] = ("رقم الفاتورة", "#"),
            ["Date"] = ("التاريخ", "📅"),
            ["CustomerName"] = ("اسم الزبون", "👤"),
            ["Total"] = ("الإجمالي", "💰"),
            ["Remaining"] = ("المتبقي", "⏳"),
            ["ItemsTable"] = ("جدول المشتريات", "▦"),
            ["StoreName"] = ("اسم المحل", "🏪"),
            ["InvoiceNote"] = ("الملاحظات / سياسة التبديل", "📝"),
            ["CashierName"] = ("اسم الكاشير / البائع", "🧑‍💼"),
            ["PrintTime"] = ("وقت الطباعة", "🕒"),
            ["Logo"] = ("الشعار", "🖼"),
            ["Phone"] = ("رقم الهاتف", "📞"),
            ["Address"] = ("العنوان", "📍")
        };

        #region Observable Properties

        public ObservableCollection<DesignerElementViewModel> Elements { get; } = new();

        /// <summary>
        /// LoadTemplate selects the first preset whose both sides lie within 0.5 mm of the loaded
        /// page size. The two A5 entries differ only in orientation, so they never both match.
        /// </summary>
        public IReadOnlyList<PaperPreset> PaperPresets { get; } = new List<PaperPreset>
        {
            new("A5 (148 × 210 مم)", 148, 210),
            new("A4 (210 × 297 مم)", 210, 297),
            new("A6 (105 × 148 مم)", 105, 148),
            new("B5 (176 × 250 مم)", 176, 250),
            new("A5 بالعرض (210 × 148 مم)", 210, 148),
        };

        /// <summary>
        /// Choices for the size picker. IncreaseFont and DecreaseFont step by 1 between 6 and 72,
        /// so an element can hold a size not in this list.
        /// </summary>
        public IReadOnlyList<double> FontSizes { get; } =
            new List<double> { 8, 9, 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24, 28, 32, 36 };

        public IReadOnlyList<FontColorOption> FontColors { get; } = new List<FontColorOption>
        {
            new("أسود", "#000000"),
            new("ذهبي غامق", "#8B6508"),
            new("ذهبي", "#B8860B"),
            new("رمادي غامق", "#4B5563"),
            new("رمادي", "#9CA3AF"),
            new("أزرق داكن", "#1E3A8A"),
            new("أزرق", "#2563EB"),
            new("أخضر داكن", "#166534"),
            new("أحمر", "#B91C1C"),
            new("عنابي", "#7F1D1D"),
            new("بنفسجي", "#5B21B6"),
            new("بني", "#78350F"),
        };

        public IReadOnlyList<string> FontFamilies { get; } = new List<string>
        {
            "Arial", "Tahoma", "Segoe UI", "Times New Roman", "Courier New",
            "Calibri", "Traditional Arabic", "Simplified Arabic", "Arabic Typesetting", "Sakkal Majalla"
        };

        /// <summary>
        /// Page defaults to A5 portrait until LoadTemplate applies the stored size.
        /// </summary>
        private double _pageWidthMm = 148;
        private double _pageHeightMm = 210;
        private double _offsetXMm;
        private double _offsetYMm;
        private bool _useFreeDesign;
        private ImageSource? _backgroundImage;
        /// <summary>
        /// Stored path of the imported background, saved by BuildTemplate. BackgroundImage holds
        /// the loaded image used for display.
        /// </summary>
        private string? _backgroundImagePath;
        /// <summary>
        /// Screen scale of the page preview. ZoomIn and ZoomOut keep it between 0.5 and 3.0.
        /// </summary>
        private double _zoom = 1.5;
        private DesignerElementViewModel? _selectedElement;
        private bool _showCurrency = true;
        private bool _printBackground;
        private string _fontFamily = "Arial";
        private PaperPreset? _selectedPaper;
        private bool _isDirty;

        public DesignerElementViewModel? SelectedElement
        {
            get => _selectedElement;
            set
            {
                // The previous element is captured before SetProperty replaces it so its
                // IsSelected flag can be cleared.
                var old = _selectedElement;
                if (SetProperty(ref _selectedElement, value))
                {
                    OnSelectedElementChanged(old, value);
                    OnPropertyChanged(nameof(HasSelection));
                }
            }
        }

        public bool UseFreeDesign
        {
            get => _useFreeDesign;
            set
            {
                if (SetProperty(ref _useFreeDesign, value))
                {
                    // UseDefaultDesign is derived from this value, so its binding is notified
                    // here.
                    OnPropertyChanged(nameof(UseDefaultDesign));
                    OnPropertyChanged(nameof(PrintModeHint));
                }
            }
        }

        public double PageWidthMm
        {
            get => _pageWidthMm;
            set
            {
                // OnPageWidthMmChanged can reassign the property. Setting 20 stores 20, then a
                // nested set stores 30 and notifies again, before PageWidthDip is refreshed.
                if (SetProperty(ref _pageWidthMm, value))
                {
                    OnPageWidthMmChanged(value);
                    OnPropertyChanged(nameof(PageWidthDip));
                }
            }
        }

        public double PageHeightMm
        {
            get => _pageHeightMm;
            set
            {
                if (SetProperty(ref _pageHeightMm, value))
                {
                    OnPageHeightMmChanged(value);
                    OnPropertyChanged(nameof(PageHeightDip));
                }
            }
        }

        public double OffsetXMm
        {
            get => _offsetXMm;
            set => SetProperty(ref _offsetXMm, value);
        }

        public double OffsetYMm
        {
            get => _offsetYMm;
            set => SetProperty(ref _offsetYMm, value);
        }

        public ImageSource? BackgroundImage
        {
            get => _backgroundImage;
            set
            {
                if (SetProperty(ref _backgroundImage, value))
                {
                    OnPropertyChanged(nameof(HasBackground));
                }
            }
        }

        public double Zoom
        {
            get => _zoom;
            set => SetProperty(ref _zoom, value);
        }

        public bool ShowCurrency
        {
            get => _showCurrency;
            set
            {
                if (SetProperty(ref _showCurrency, value))
                {
                    OnShowCurrencyChanged(value);
                }
            }
        }

        public bool PrintBackground
        {
            get => _printBackground;
            set
            {
                if (SetProperty(ref _printBackground, value))
                {
                    OnPropertyChanged(nameof(PrintModeHint));
                }
            }
        }

        public PaperPreset? SelectedPaper
        {
            get => _selectedPaper;
            set
            {
                // Choosing a preset copies its width and height into the page size. Null, meaning
                // a custom size, is ignored.
                if (SetProperty(ref _selectedPaper, value))
                {
                    OnSelectedPaperChanged(value);
                }
            }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set => SetProperty(ref _isDirty, value);
        }

        /// <summary>ترتيب النظام الافتراضي المبرمج (هو الوضع الذي تتبعه الطباعة الفعلية).</summary>
        public bool UseDefaultDesign
        {
            get => !UseFreeDesign;
            set => UseFreeDesign = !value;
        }

        public bool HasSelection => SelectedElement is not null;

        /// <summary>
        /// Text that tells the user which layout real printing follows, and whether the background
        /// image is printed in free mode.
        /// </summary>
        public string PrintModeHint => UseFreeDesign
            ? (PrintBackground
                ? "التصميم الحر مفعّل: تُطبع صورة الوصل مع البيانات فوقها (للطباعة على ورق أبيض)."
                : "التصميم الحر مفعّل: تُطبع البيانات فقط بدون صورة الخلفية، لأن الوصل الحقيقي في الطابعة يحمل التصميم.")
            : "التصميم الافتراضي مفعّل: تُطبع الفاتورة بشكل النظام المبرمج (الإطارات والشعار والملاحظات من الإعدادات) وتُهمل أماكن المصمم الحر.";

        public bool HasBackground => BackgroundImage is not null;

        /// <summary>عرض الصفحة بوحدات الشاشة (DIP).</summary>
        public double PageWidthDip => InvoiceTemplateRenderer.Mm(PageWidthMm);

        /// <summary>ارتفاع الصفحة بوحدات الشاشة (DIP).</summary>
        public double PageHeightDip => InvoiceTemplateRenderer.Mm(PageHeightMm);

        #endregion

        #region Loading & Sync

        private void LoadTemplate(InvoiceTemplate template)
        {
            // Handlers are detached so replaced element view models no longer mark the design
            // dirty or stay referenced by this one.
            foreach (var old in Elements)
            {
                old.PropertyChanged -= Element_PropertyChanged;
            }

            Elements.Clear();

            // Elements are rebuilt in the order of InvoiceTemplateKeys.All, each from the stored
            // settings returned by template.Get(key).
            foreach (var key in InvoiceTemplateKeys.All)
            {
                var (label, icon) = Labels[key];
                var vm = new DesignerElementViewModel(key, label, icon)
                {
                    SampleText = SampleTextFor(key, template.ShowCurrency),
                    LogoImage = key == "Logo" ? _logo : null,
                };
                // Apply runs before the handler is attached, so loading values neither marks the
                // design dirty nor rebuilds the table. The table preview is built explicitly just
                // below instead.
                vm.Apply(template.Get(key), template.FontFamily);
                vm.PropertyChanged += Element_PropertyChanged;
                Elements.Add(vm);

                if (vm.IsTable)
                {
                    RefreshTablePreview(vm);
                }
            }

            // Page-level settings go through the public setters so that dependent values such as
            // PageWidthDip and PrintModeHint are notified.
            UseFreeDesign = template.UseFreeDesign;
            PageWidthMm = template.PageWidthMm;
            PageHeightMm = template.PageHeightMm;
            OffsetXMm = template.OffsetXMm;
            OffsetYMm = template.OffsetYMm;
            ShowCurrency = template.ShowCurrency;
            PrintBackground = template.PrintBackground;
            _fontFamily = template.FontFamily;
            _backgroundImagePath = template.BackgroundImagePath;

            // The background is loaded from the stored path on each template load.
            BackgroundImage = InvoiceTemplateStore.LoadImage(_backgroundImagePath);
            // A stored size of 148.3 × 210 mm matches the A5 preset, and its setter then snaps the
            // page to exactly 148 × 210. A size matching no preset leaves SelectedPaper null and
            // keeps the custom size.
            SelectedPaper = PaperPresets.FirstOrDefault(p =>
                Math.Abs(p.WidthMm - PageWidthMm) < 0.5 && Math.Abs(p.HeightMm - PageHeightMm) < 0.5);
            // Load ends with nothing selected.
            SelectedElement = null;
        }

        private void Element_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The ignored properties are display values this view model sets itself; SampleText,
            // for example, is refreshed by ShowCurrency. Reacting to TablePreview would also loop
            // forever, because RefreshTablePreview assigns it.
            if (sender is not DesignerElementViewModel vm
                || e.PropertyName is nameof(DesignerElementViewModel.IsSelected)
                    or nameof(DesignerElementViewModel.TablePreview)
                    or nameof(DesignerElementViewModel.SampleText)
                    or nameof(DesignerElementViewModel.DisplayText)
                    or nameof(DesignerElementViewModel.LogoImage)
                    or nameof(DesignerElementViewModel.HasLogoImage))
            {
                return;
            }

            IsDirty = true;

            // Moving the table does not change how its rows are laid out, so only non-position
            // changes such as width or font size rebuild the preview.
            if (vm.IsTable && e.PropertyName is not (nameof(DesignerElementViewModel.X)
                or nameof(DesignerElementViewModel.Y)
                or nameof(DesignerElementViewModel.Left)
                or nameof(DesignerElementViewModel.Top)))
            {
                RefreshTablePreview(vm);
            }
        }

        /// <summary>يعيد بناء مخطط الجدول بعد تغيّر خصائصه غير الموضع (العرض يطابق الطباعة).</summary>
        private void RefreshTablePreview(DesignerElementViewModel vm)
        {
            // Builds the preview through the same BuildTable used for printing, from the element's
            // current model, the sample rows and the stored font family.
            vm.TablePreview = InvoiceTemplateRenderer.BuildTable(vm.ToModel(), _sample.Rows, new FontFamily(_fontFamily));
        }

        private void OnShowCurrencyChanged(bool value)
        {
            // Every element's sample text is recomputed with or without the currency when the
            // setting flips.
            foreach (var element in Elements)
            {
                element.SampleText = SampleTextFor(element.Key, value);
            }
        }

        /// <summary>
        /// The Logo element gets fixed placeholder text instead of sample data.
        /// </summary>
        private string SampleTextFor(string key, bool showCurrency)
            => key == "Logo" ? "لا يوجد شعار في الإعدادات" : _sample.GetText(key, showCurrency);

        #endregion

        #region Selection

        private void OnSelectedElementChanged(DesignerElementViewModel? oldValue, DesignerElementViewModel? newValue)
        {
            // The selected element shows its own highlight through IsSelected, so the old one is
            // cleared first and the new one is set next.
            if (oldValue is not null)
            {
                oldValue.IsSelected = false;
            }

            if (newValue is not null)
            {
                newValue.IsSelected = true;
            }
        }

        /// <summary>
        /// Command form of Select for bindings that pass the element as parameter.
        /// </summary>
        [RelayCommand]
        private void SelectElement(DesignerElementViewModel element) => Select(element);

        [RelayCommand]
        private void ToggleVisibility(DesignerElementViewModel element)
        {
            // Null is ignored because the command parameter can be unset.
            if (element is not null)
            {
                element.IsVisible = !element.IsVisible;
            }
        }

        #endregion

        #region Element Styling

        [RelayCommand]
        private void IncreaseFont()
        {
            if (SelectedElement is not null)
            {
                // Grows the font by one point up to 72; at 72 it stays 72.
                SelectedElement.FontSize = Math.Min(72, SelectedElement.FontSize + 1);
            }
        }

        [RelayCommand]
        private void DecreaseFont()
        {
            if (SelectedElement is not null)
            {
                SelectedElement.FontSize = Math.Max(6, SelectedElement.FontSize - 1);
            }
        }

        [RelayCommand]
        private void SetAlignment(string? alignment)
        {
            // The command parameter string is stored as given; a null parameter leaves alignment
            // unchanged.
            if (SelectedElement is not null && alignment is not null)
            {
                SelectedElement.Alignment = alignment;
            }
        }

        #endregion

        #region Page Settings & Background

        private void OnSelectedPaperChanged(PaperPreset? value)
        {
            if (value is null)
            {
                return;
            }

            PageWidthMm = value.WidthMm;
            PageHeightMm = value.HeightMm;
        }

        private void OnPageWidthMmChanged(double value)
        {
            // Any width below 30 mm is raised to 30, which re-enters the PageWidthMm setter once.
            if (value < MinSizeMm * 6)
            {
                PageWidthMm = MinSizeMm * 6;
            }
        }

        private void OnPageHeightMmChanged(double value)
        {
            if (value < MinSizeMm * 6)
            {
                PageHeightMm = MinSizeMm * 6;
            }
        }

        [RelayCommand]
        private void ZoomIn() => Zoom = Math.Min(3.0, Math.Round(Zoom + 0.25, 2));

        [RelayCommand]
        private void ZoomOut() => Zoom = Math.Max(0.5, Math.Round(Zoom - 0.25, 2));

        [RelayCommand]
        private void LoadBackground()
        {
            var dialog = new OpenFileDialog
            {
                Title = "اختر صورة الوصل الفارغ",
                Filter = "صور (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
            };

            // ShowDialog returns a nullable bool, so cancelling or closing the dialog both return
            // here.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The chosen file is imported by the store, and the path it returns, not the
                // original file name, is what gets saved.
                _backgroundImagePath = InvoiceTemplateStore.ImportBackground(dialog.FileName);
                BackgroundImage = InvoiceTemplateStore.LoadImage(_backgroundImagePath);
                // The path is a plain field that raises no notification, so the edit is marked
                // unsaved explicitly.
                IsDirty = true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("تعذّر تحميل الصورة: " + ex.Message, "مصمم الفواتير", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        [RelayCommand]
        private void ClearBackground()
        {
            // Clears both the saved path and the displayed image. IsDirty is set directly because
            // the path field raises no notification.
            _backgroundImagePath = null;
            BackgroundImage = null;
            IsDirty = true;
        }

        [RelayCommand]
        private void ResetLayout()
        {
            if (System.Windows.MessageBox.Show("هل تريد إرجاع جميع العناصر إلى أماكنها الافتراضية؟", "مصمم الفواتير", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            // Each element gets its default placement and style with the current font family. Page
            // size, offsets and background stay as they are. Each Apply raises element changes,
            // which mark the design dirty and rebuild the table preview.
            foreach (var vm in Elements)
            {
                vm.Apply(InvoiceTemplate.CreateDefaultElement(vm.Key), _fontFamily);
            }
        }

        #endregion

        #region Save & Test Print

        [RelayCommand]
        private void Save()
        {
            try
            {
                // IsDirty is cleared only after Save returns. If it throws, the design stays
                // marked unsaved.
                InvoiceTemplateStore.Save(BuildTemplate());
                IsDirty = false;
                var mode = UseFreeDesign ? "التصميم الحر" : "تصميم النظام الافتراضي";
                System.Windows.MessageBox.Show($"تم حفظ التصميم بنجاح.\nوضع الطباعة الحالي: {mode}", "مصمم الفواتير", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("تعذّر حفظ التصميم: " + ex.Message, "مصمم الفواتير", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void TestPrint()
        {
            // In default mode real printing ignores this layout, so the test print is refused with
            // an explanation.
            if (!UseFreeDesign)
            {
                System.Windows.MessageBox.Show(
                    "وضع \"تصميم النظام الافتراضي\" مفعّل، لذلك تُطبع الفواتير بالشكل المبرمج وتُهمل أماكن هذا المصمم.\nلتجربة التصميم الحر اختر \"✨ التصميم الحر\" أولاً.",
                    "مصمم الفواتير", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // The print time is stamped on the shared sample, so later previews also see this
                // value.
                _sample.PrintTime = InvoicePrintData.FormatPrintTime(DateTime.Now);
                // Prints the current unsaved state rather than the stored template, so layouts can
                // be tried before saving.
                InvoiceTemplateRenderer.Print(BuildTemplate(), _sample, PrintBackground, "InvoiceDesigner_TestPrint");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("تعذّرت الطباعة: " + ex.Message, "مصمم الفواتير", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        #endregion

        #region Build

        public void Select(DesignerElementViewModel element)
        {
            SelectedElement = element;
        }

        /// <summary>نقل عنصر بمقدار الدلتا (مم) مع الالتزام بحدود الصفحة.</summary>
        public void Move(DesignerElementViewModel element, double dxMm, double dyMm)
        {
            // Clamps the element inside the page. On a 148 mm page a 40 mm wide box at X 100 moved
            // by +20 stops at 108. Math.Max keeps the upper bound at least 0 when the box is wider
            // than the page, since Math.Clamp throws if max is below min.
            element.X = Math.Clamp(element.X + dxMm, 0, Math.Max(0, PageWidthMm - element.Width));
            element.Y = Math.Clamp(element.Y + dyMm, 0, Math.Max(0, PageHeightMm - element.Height));
        }

        /// <summary>تغيير حجم عنصر (مربع المقبض) بمقدار الدلتا (مم).</summary>
        public void Resize(DesignerElementViewModel element, double dwMm, double dhMm)
        {
            // Size is kept between 5 mm and the room left to the page edge. At X 140 on a 148 mm
            // page, width is capped at 8. When less than 5 mm remains, Math.Max lifts the cap to 5
            // so Math.Clamp does not throw.
            element.Width = Math.Clamp(element.Width + dwMm, MinSizeMm, Math.Max(MinSizeMm, PageWidthMm - element.X));
            element.Height = Math.Clamp(element.Height + dhMm, MinSizeMm, Math.Max(MinSizeMm, PageHeightMm - element.Y));
        }

        /// <summary>تقريب موضع العنصر وحجمه إلى أقرب نصف مليمتر.</summary>
        public void Snap(DesignerElementViewModel element)
        {
            // Doubling, rounding and halving snaps to 0.5 mm: 12.3 becomes 12.5. Math.Round rounds
            // halves to even, so 12.25 gives 24.5, rounded to 24, giving 12.0.
            element.X = Math.Round(element.X * 2) / 2;
            element.Y = Math.Round(element.Y * 2) / 2;
            element.Width = Math.Round(element.Width * 2) / 2;
            element.Height = Math.Round(element.Height * 2) / 2;
        }

        public InvoiceTemplate BuildTemplate()
        {
            // Snapshot of the current designer state, with each element converted through ToModel.
            var template = new InvoiceTemplate
            {
                UseFreeDesign = UseFreeDesign,
                PageWidthMm = PageWidthMm,
                PageHeightMm = PageHeightMm,
                OffsetXMm = OffsetXMm,
                OffsetYMm = OffsetYMm,
                BackgroundImagePath = _backgroundImagePath,
                FontFamily = _fontFamily,
                ShowCurrency = ShowCurrency,
                PrintBackground = PrintBackground,
                Elements = Elements.Select(e => e.ToModel()).ToList()
            };

            // Applied before returning, so Save and TestPrint both receive the same completed
            // template.
            template.EnsureDefaults();
            return template;
        }

        #endregion
    }
}
