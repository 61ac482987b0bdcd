/*
 * Builds this control from XAML inside a block-scoped namespace, adding no logic.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views
{
    public partial class MetalAccountsView : UserControl
    {
        public MetalAccountsView()
        {
            InitializeComponent();
        }
    }
}
