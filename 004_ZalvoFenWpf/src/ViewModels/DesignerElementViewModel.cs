/*
 * Holds the editable state of one element on the invoice designer canvas. Its Key decides whether
 * the element is the items table, the logo or a plain text field. Apply copies a stored
 * InvoiceTemplateElement into the properties, and ToModel builds a new element from them for
 * saving. Bindings read computed properties such as Left, WidthDip, ForegroundBrush and
 * DisplayText, which are worked out from the stored values through InvoiceTemplateRenderer. Each
 * setter raises a change notification for whichever computed property depends on it, so the canvas
 * redraws when a stored value changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels
{
    public class DesignerElementViewModel : ObservableObject
    {
        public string Key { get; }
        public string DisplayName { get; }
        public string Icon { get; }


        private string _sampleText = string.Empty;

        public string SampleText
        {
            get => _sampleText;
            set
            {
                // SetProperty returns true only when the value actually changed. DisplayText has
                // no backing field, so its notification must be raised by hand here, or bound text
                // would keep showing the old sample.
                if (SetProperty(ref _sampleText, value))
                {
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }

        private string _prefixLabel = string.Empty;

        public string PrefixLabel
        {
            get => _prefixLabel;
            set
            {
                // Null is stored as an empty string, so DisplayText and ToModel never see null.
                // Setting null while the label is already empty raises no change.
                if (SetProperty(ref _prefixLabel, value ?? string.Empty))
                {
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }

        public string DisplayText
        {
            // A logo element shows its sample text as is. Every other element gets the prefix
            // joined on by WithPrefix.
            get => IsLogo ? SampleText : InvoiceTemplateRenderer.WithPrefix(PrefixLabel, SampleText);
        }

        public bool IsTable => Key == "ItemsTable";
        /// <summary>
        /// This is true for any key other than "ItemsTable" and "Logo", including keys the designer
        /// does not otherwise recognise.
        /// </summary>
        public bool IsTextField => !IsTable && !IsLogo;
        public bool IsMultiline => Key is "InvoiceNote" or "Address";
        public bool IsLogo => Key == "Logo";

        private ImageSource? _logoImage;
        public ImageSource? LogoImage
        {
            get => _logoImage;
            set
            {
                if (SetProperty(ref _logoImage, value))
                    OnPropertyChanged(nameof(HasLogoImage));
            }
        }

        public bool HasLogoImage => LogoImage != null;

        private double _x;

        public double X
        {
            get => _x;
            // Left is computed from X, so it needs its own notification. Y/Top, Width/WidthDip and
            // Height/HeightDip below follow the same pattern.
            set { if (SetProperty(ref _x, value)) OnPropertyChanged(nameof(Left)); }
        }

        private double _y;

        public double Y
        {
            get => _y;
            set { if (SetProperty(ref _y, value)) OnPropertyChanged(nameof(Top)); }
        }

        private double _width;

        public double Width
        {
            get => _width;
            set { if (SetProperty(ref _width, value)) OnPropertyChanged(nameof(WidthDip)); }
        }

        private double _height;

        public double Height
        {
            get => _height;
            set { if (SetProperty(ref _height, value)) OnPropertyChanged(nameof(HeightDip)); }
        }


        private double _fontSize;
        public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize, value); }

        private bool _isVisible = true;
        public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }

        private bool _isBold;

        public bool IsBold
        {
            get => _isBold;
            set { if (SetProperty(ref _isBold, value)) OnPropertyChanged(nameof(FontWeight)); }
        }

        /// <summary>
        /// The stored text goes through ParseAlignment to produce TextAlignment, so a new element
        /// right-aligns until Apply sets a value.
        /// </summary>
        private string _alignment = "Right";

        public string Alignment
        {
            get => _alignment;
            set { if (SetProperty(ref _alignment, value)) OnPropertyChanged(nameof(TextAlignment)); }
        }

        private string _fontColor = "#000000";

        public string FontColor
        {
            get => _fontColor;
            set
            {
                // The value is normalised before SetProperty compares it. Blank becomes "#000000",
                // and " #ff0000 " is stored as "#FF0000". Re-entering the same colour in a
                // different case therefore raises no change.
                if (SetProperty(ref _fontColor, string.IsNullOrWhiteSpace(value) ? "#000000" : value.Trim().ToUpperInvariant()))
                    OnPropertyChanged(nameof(ForegroundBrush));
            }
        }

        private string _fontFamilyName = "Arial";
        public string FontFamilyName
        {
            get => _fontFamilyName;
            // Blank falls back to "Arial". Unlike FontColor, the name is not trimmed.
            set { if (SetProperty(ref _fontFamilyName, string.IsNullOrWhiteSpace(value) ? "Arial" : value)) OnPropertyChanged(nameof(FontFamilyValue)); }
        }

        private bool _showGridlines;
        public bool ShowGridlines { get => _showGridlines; set => SetProperty(ref _showGridlines, value); }

        private bool _showHeaderBackground;
        public bool ShowHeaderBackground { get => _showHeaderBackground; set => SetProperty(ref _showHeaderBackground, value); }

        public double Left => InvoiceTemplateRenderer.Mm(X);
        public double Top => InvoiceTemplateRenderer.Mm(Y);
        public double WidthDip => InvoiceTemplateRenderer.Mm(Width);
        public double HeightDip => InvoiceTemplateRenderer.Mm(Height);
        public FontWeight FontWeight => IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        public TextAlignment TextAlignment => InvoiceTemplateRenderer.ParseAlignment(Alignment);
        public Brush ForegroundBrush => InvoiceTemplateRenderer.ParseBrush(FontColor);
        /// <summary>
        /// A new FontFamily is built on every read rather than cached.
        /// </summary>
        public FontFamily FontFamilyValue => new FontFamily(FontFamilyName);

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private double _rowHeight = 8;

        public double RowHeight
        {
            get => _rowHeight;
            set => SetProperty(ref _rowHeight, value);
        }

        private bool _showHeader = true;

        public bool ShowHeader
        {
            get => _showHeader;
            set { if (SetProperty(ref _showHeader, value)) OnPropertyChanged(nameof(HideHeader)); }
        }

        /// <summary>
        /// This is the inverse of ShowHeader, for bindings that need the negated value. Writing it
        /// goes through ShowHeader's setter, which raises both notifications.
        /// </summary>
        public bool HideHeader
        {
            get => !ShowHeader;
            set => ShowHeader = !value;
        }

        private bool _splitWeight;

        public bool SplitWeight
        {
            get => _splitWeight;
            set => SetProperty(ref _splitWeight, value);
        }

        /// <summary>
        /// These are the default table column widths, used until Apply overwrites them.
        /// </summary>
        private double _colGram = 12, _colMilligram = 12, _colDescription = 40, _colWeight = 20, _colKarat = 15, _colPrice = 25;
        public double ColGram { get => _colGram; set => SetProperty(ref _colGram, value); }
        public double ColMilligram { get => _colMilligram; set => SetProperty(ref _colMilligram, value); }
        public double ColDescription { get => _colDescription; set => SetProperty(ref _colDescription, value); }
        public double ColWeight { get => _colWeight; set => SetProperty(ref _colWeight, value); }
        public double ColKarat { get => _colKarat; set => SetProperty(ref _colKarat, value); }
        public double ColPrice { get => _colPrice; set => SetProperty(ref _colPrice, value); }

        private FrameworkElement? _tablePreview;
        /// <summary>
        /// TablePreview is neither read by Apply nor written by ToModel, so it is view state and is
        /// never saved. LogoImage, SampleText and IsSelected are likewise not saved.
        /// </summary>
        public FrameworkElement? TablePreview { get => _tablePreview; set => SetProperty(ref _tablePreview, value); }

        public DesignerElementViewModel(string key, string displayName, string icon)
        {
            Key = key;
            DisplayName = displayName;
            Icon = icon;
        }

        /// <summary>
        /// Assigning through the property setters keeps all normalisation and notifications in
        /// force. A blank e.FontFamily takes defaultFont, and if defaultFont is also blank the
        /// FontFamilyName setter falls back to "Arial".
        /// </summary>
        public void Apply(InvoiceTemplateElement e, string defaultFont)
        {
            FontColor = e.FontColor;
            FontFamilyName = string.IsNullOrWhiteSpace(e.FontFamily) ? defaultFont : e.FontFamily;
            ShowGridlines = e.ShowGridlines;
            ShowHeaderBackground = e.ShowHeaderBackground;
            X = e.X;
            Y = e.Y;
            Width = e.Width;
            Height = e.Height;
            FontSize = e.FontSize;
            IsVisible = e.IsVisible;
            IsBold = e.IsBold;
            Alignment = e.Alignment;
            RowHeight = e.RowHeight;
            ShowHeader = e.ShowHeader;
            PrefixLabel = e.PrefixLabel ?? string.Empty;
            SplitWeight = e.SplitWeight;
            ColGram = e.ColGram;
            ColMilligram = e.ColMilligram;
            ColDescription = e.ColDescription;
            ColWeight = e.ColWeight;
            ColKarat = e.ColKarat;
            ColPrice = e.ColPrice;
        }

        /// <summary>
        /// X, Y, Width and Height are rounded to one decimal, so 12.36 is saved as 12.4. A blank or
        /// whitespace prefix is saved as null and comes back from Apply as an empty string.
        /// </summary>
        public InvoiceTemplateElement ToModel() => new()
        {
            Key = Key,
            X = Math.Round(X, 1),
            Y = Math.Round(Y, 1),
            Width = Math.Round(Width, 1),
            Height = Math.Round(Height, 1),
            FontSize = FontSize,
            IsVisible = IsVisible,
            IsBold = IsBold,
            Alignment = Alignment,
            FontColor = FontColor,
            FontFamily = FontFamilyName,
            RowHeight = RowHeight,
            ShowHeader = ShowHeader,
            ShowGridlines = ShowGridlines,
            ShowHeaderBackground = ShowHeaderBackground,
            PrefixLabel = string.IsNullOrWhiteSpace(PrefixLabel) ? null : PrefixLabel,
            SplitWeight = SplitWeight,
            ColGram = ColGram,
            ColMilligram = ColMilligram,
            ColDescription = ColDescription,
            ColWeight = ColWeight,
            ColKarat = ColKarat,
            ColPrice = ColPrice
        };
    }
}
