using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels
{
    /// <summary>
    /// A paper size the designer can target. <see cref="WidthMm"/> × <see cref="HeightMm"/>
    /// is the sheet size (width first).
    /// </summary>
    public record PaperPreset(string Name, double WidthMm, double HeightMm)
    {
        /// <summary>
        /// Combo boxes show the preset by its name instead of the record's full member listing.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>A named font color and the brush parsed from its hex value.</summary>
    public record FontColorOption(string Name, string Hex)
    {
        /// <summary>
        /// The brush is parsed once at construction, from the Hex value given then.
        /// </summary>
        public Brush Brush { get; } = InvoiceTemplateRenderer.ParseBrush(Hex);        
    }
}
