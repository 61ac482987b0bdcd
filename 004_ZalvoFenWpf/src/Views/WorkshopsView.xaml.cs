/*
 * Code-behind for the workshops screen that only loads its XAML.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// شاشة الورش.
/// </summary>
public partial class WorkshopsView : UserControl
{
    public WorkshopsView()
    {
        InitializeComponent();
    }
}
