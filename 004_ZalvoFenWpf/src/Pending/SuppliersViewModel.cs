// PENDING (issue 9): placeholder until the real implementation lands.
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoFen.Wpf.ViewModels;

public partial class SuppliersViewModel : ObservableObject
{
}
