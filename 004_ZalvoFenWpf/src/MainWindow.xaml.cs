/*
 * Code-behind for a plain window that only loads its XAML markup.
 */
using System.Windows;

namespace ZalvoFen.Wpf
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
