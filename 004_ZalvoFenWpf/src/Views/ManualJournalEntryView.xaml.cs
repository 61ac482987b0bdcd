/*
 * Creates the user control from its markup, with no extra handlers or state.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class ManualJournalEntryView : UserControl
{
    public ManualJournalEntryView()
    {
        InitializeComponent();
    }
}
