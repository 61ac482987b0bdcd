// PENDING (issue 7): placeholder until the real implementation lands.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoFen.Wpf.ViewModels;

public partial class PosViewModel : ObservableObject
{
    public event Action? BarcodeFocusRequested;

    public IRelayCommand ClearCartCommand { get; } = new RelayCommand(() => throw new NotImplementedException("issue 7"));

    public Task LoadForEditAsync(Guid invoiceId) => throw new NotImplementedException("issue 7");
}
