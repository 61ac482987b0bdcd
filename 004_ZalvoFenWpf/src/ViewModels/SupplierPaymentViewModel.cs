using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Domain.Common;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// سند مورد: تسديد دفعة للمورد أو استلام دفعة منه، نقداً (دينار/دولار) أو ذهباً، مع طباعة السند.
/// </summary>
public partial class SupplierPaymentViewModel : ObservableObject
{
    private readonly SupplierDto _supplier;
    private readonly IMediator _mediator;
    private readonly ISupplierPrintService _printService;

    public string SupplierName => "المورد: " + _supplier.Name;

    public List<int> Karats { get; } = new() { 24, 22, 21, 18 };

    [ObservableProperty] private decimal _amountIQD;
    [ObservableProperty] private decimal _amountUSD;
    [ObservableProperty] private decimal _amountGold;
    [ObservableProperty] private int _goldKarat = 21;
    /// <summary>
    /// False pays the supplier; true records cash or gold received from him.
    /// </summary>
    [ObservableProperty] private bool _isReceiving;
    /// <summary>
    /// Gold paid out comes from the scrap vault, or else from purchased gold not yet registered
    /// with a barcode.
    /// </summary>
    [ObservableProperty] private bool _isScrapGold = true;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private bool _closeRequested;

    public SupplierPaymentViewModel(SupplierDto supplier, IMediator mediator, ISupplierPrintService printService)
    {
        _supplier = supplier;
        _mediator = mediator;
        _printService = printService;
    }

    [RelayCommand]
    private async Task PayAsync()
    {
        if (AmountIQD <= 0 && AmountUSD <= 0 && AmountGold <= 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ للعملية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _mediator.Send(new PaySupplierCommand(
                _supplier.Id, AmountIQD, AmountUSD, AmountGold, Notes,
                IsReceiving, GoldKarat, GoldHelper.GetPurity(GoldKarat), IsScrapGold));
        }
        catch (Exception ex)
        {
            // A refused payment leaves the dialog open with what was typed.
            MessageBox.Show(UserErrorMessages.From(ex, "SupplierPayment.Pay"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var print = MessageBox.Show("تمت العملية بنجاح. هل تريد طباعة السند؟", "نجاح", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (print == MessageBoxResult.Yes)
        {
            try
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                _printService.PrintSupplierPaymentReceipt(
                    _supplier.Name, AmountIQD, AmountUSD, AmountGold, DateTime.Now, Notes,
                    settings.StoreName, settings.ContactPhone, IsReceiving, settings.StoreLogoBase64);
            }
            catch (Exception ex)
            {
                MessageBox.Show(UserErrorMessages.From(ex, "SupplierPayment.Print"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        CloseRequested = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested = true;
    }
}
