/*
 * Runs a two-step first-run setup for the store: details, gold prices, opening cash, an optional
 * admin account, initial items and contacts, which is then finished or skipped. Moving forward
 * checks step 1's entries, and the IsStep1/IsStep2 flags follow CurrentStep for the view.
 * Finishing checks the admin username with a MediatR query and derives the 24K, 22K and 18K prices
 * from the 21K price. It then sends one CompleteSetupWizardCommand without blank contacts or
 * weightless items. Skipping sends the same command with fixed defaults, and either success raises
 * RequestShellLaunch and then RequestClose.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class SetupWizardViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly IMessageBoxService _messageBoxService;
    /// <summary>
    /// Set only after a setup command reports success; CloseWizard reads it to choose between
    /// closing the window and shutting down the application.
    /// </summary>
    public bool IsSetupCompleted { get; private set; }
    /// <summary>
    /// Written by hand rather than generated, so change notification fires only when the value
    /// actually differs; set by logo selection and passed unchanged to the finish command.
    /// </summary>
    public string? StoreLogoBase64 { get => _storeLogoBase64; set { if (_storeLogoBase64 != value) { _storeLogoBase64 = value; OnPropertyChanged(nameof(StoreLogoBase64)); } } }

    /// <summary>
    /// Kept between 1 and 2 by NextStep and PreviousStep; every change is followed by
    /// UpdateStepVisibility so the two flags below stay in step.
    /// </summary>
    [ObservableProperty] private int _currentStep = 1;
    [ObservableProperty] private bool _isStep1 = true;
    [ObservableProperty] private bool _isStep2 = false;

    [ObservableProperty] private string _storeName = "DravoVex";
    [ObservableProperty] private string _storeAddress = "";
    [ObservableProperty] private string _taxNumber = "";
    [ObservableProperty] private string _contactPhone = "";
    [ObservableProperty] private decimal _usdToIqdRate = 1500m;
    /// <summary>
    /// Only the 21K price is validated and kept as entered; FinishSetup overwrites the 24K, 22K and
    /// 18K values with prices derived from it.
    /// </summary>
    [ObservableProperty] private decimal _manualGoldPrice24K = 125000m;
    [ObservableProperty] private decimal _manualGoldPrice22K = 115000m;
    [ObservableProperty] private decimal _manualGoldPrice21K = 110000m;
    [ObservableProperty] private decimal _manualGoldPrice18K = 94000m;
    private string? _storeLogoBase64;
    [ObservableProperty] private decimal _initialCashInDrawer = 0m;
    [ObservableProperty] private decimal _initialCashInDrawerUSD = 0m;

    [ObservableProperty] private string _adminFullName = "مدير النظام";
    [ObservableProperty] private string _adminUsername = "";
    [ObservableProperty] private string _adminPassword = "";

    /// <summary>
    /// Rows are added and removed by the commands below; on finish, items with zero or negative
    /// weight and contacts with a blank name are left out of the command.
    /// </summary>
    public ObservableCollection<SetupItemInput> InitialItems { get; } = new();
    public ObservableCollection<SetupContactWithDebtInput> Contacts { get; } = new();

    [ObservableProperty] private bool _isLoading = false;
    [ObservableProperty] private string _errorMessage = "";

    /// <summary>
    /// Raised for the hosting window: shell launch and close on success, app shutdown when closed
    /// before setup completes.
    /// </summary>
    public event Action? RequestClose;
    public event Action? RequestShellLaunch;
    public event Action? RequestAppShutdown;

    public SetupWizardViewModel(IMediator mediator, IMessageBoxService messageBoxService)
    {
        _mediator = mediator;
        _messageBoxService = messageBoxService;
    }

    [RelayCommand]
    private void AddScrapItem() => InitialItems.Add(new SetupItemInput("ذهب كسر", 0m, 21, "", true, 1));

    [RelayCommand]
    private void AddPieceItem() => InitialItems.Add(new SetupItemInput("قطعة ذهب", 0m, 21, "بدون أجور", false, 1));

    [RelayCommand]
    private void RemoveItem(SetupItemInput item) => InitialItems.Remove(item);

    [RelayCommand] private void AddSupplier() => Contacts.Add(new SetupContactWithDebtInput("", "", true, 0m, 0m, 0m));
    [RelayCommand] private void AddCustomer() => Contacts.Add(new SetupContactWithDebtInput("", "", false, 0m, 0m, 0m));
    [RelayCommand] private void RemoveContact(SetupContactWithDebtInput contact) => Contacts.Remove(contact);

    [RelayCommand]
    private Task NextStepAsync(object? parameter)
    {
        // Only step 1 has checks; moving on from step 2 needs no validation here.
        if (CurrentStep == 1)
        {
            if (string.IsNullOrWhiteSpace(StoreName))
            {
                ErrorMessage = "يرجى إدخال اسم المحل.";
                return Task.CompletedTask;
            }

            if (ManualGoldPrice21K <= 0)
            {
                ErrorMessage = "يرجى إدخال سعر غرام عيار 21.";
                return Task.CompletedTask;
            }
        }

        ErrorMessage = "";
        // Caps the wizard at two steps, so on step 2 this only clears the error message.
        if (CurrentStep < 2)
        {
            CurrentStep++;
            UpdateStepVisibility();
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void PreviousStep()
    {
        // On step 1 nothing changes, not even a shown error message.
        if (CurrentStep > 1)
        {
            ErrorMessage = "";
            CurrentStep--;
            UpdateStepVisibility();
        }
    }

    private void ApplyDerivedGoldPrices()
    {
        // Scales by karat ratio and rounds to whole units, e.g. a 21K price of 110000 gives 24K
        // 125714 (125714.29), 22K 115238 (115238.10) and 18K 94286 (94285.71).
        ManualGoldPrice24K = Math.Round(ManualGoldPrice21K * 24m / 21m, 0);
        ManualGoldPrice22K = Math.Round(ManualGoldPrice21K * 22m / 21m, 0);
        ManualGoldPrice18K = Math.Round(ManualGoldPrice21K * 18m / 21m, 0);
    }

    [RelayCommand]
    private async Task FinishSetupAsync()
    {
        // Blocks a second run while the first is still awaiting the mediator.
        if (IsLoading) return;
        
        IsLoading = true;
        ErrorMessage = "";

        try
        {
            // The admin account is optional; a password is required and the username must be new
            // only when a username was typed.
            if (!string.IsNullOrWhiteSpace(AdminUsername))
            {
                if (string.IsNullOrWhiteSpace(AdminPassword))
                {
                    ErrorMessage = "يرجى إدخال كلمة المرور لحساب المدير.";
                    // Returning inside try still runs the finally block, so IsLoading is reset.
                    return;
                }
                
                var userExists = await _mediator.Send(new CheckUserExistsQuery(AdminUsername));
                if (userExists)
                {
                    ErrorMessage = "اسم المستخدم موجود مسبقاً، يرجى اختيار اسم آخر.";
                    return;
                }
            }

            // Runs after the admin checks, so a failed validation leaves the prices as the user
            // entered them.
            ApplyDerivedGoldPrices();

            var adminInput = !string.IsNullOrWhiteSpace(AdminUsername)
                ? new SetupAdminUserInput(AdminFullName, AdminUsername, AdminPassword)
                : null;

            // Bank balances, vault gold and categories are not collected by this wizard and are
            // sent as zero or null.
            var command = new CompleteSetupWizardCommand(
                StoreName,
                StoreAddress,
                TaxNumber,
                ContactPhone,
                UsdToIqdRate,
                ManualGoldPrice24K,
                ManualGoldPrice22K,
                ManualGoldPrice21K,
                ManualGoldPrice18K,
                InitialCashInDrawer,
                InitialCashInDrawerUSD,
                InitialCashInBank: 0,
                InitialCashInBankUSD: 0,
                InitialGoldInVaultWeight: 0,
                InitialGoldInVaultPieces: 0,
                Categories: null,
                Contacts: Contacts.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList(),
                InitialItems: InitialItems.Where(i => i.Weight > 0).ToList(),
                AdminUser: adminInput,
                StoreLogoBase64: StoreLogoBase64);

            // The shell is launched before this window is closed; a false result keeps the wizard
            // open with an error.
            var success = await _mediator.Send(command);
            if (success)
            {
                IsSetupCompleted = true;
                RequestShellLaunch?.Invoke();
                RequestClose?.Invoke();
            }
            else
            {
                ErrorMessage = "حدث خطأ أثناء إكمال التهيئة.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the query or the command becomes a user-facing message instead of
            // ending the wizard.
            ErrorMessage = Helpers.UserErrorMessages.From(ex, "SetupWizard");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Created lazily on first access and reused afterwards.
    /// </summary>
    public IRelayCommand SelectLogoCommand => _selectLogoCommand ?? (_selectLogoCommand = new RelayCommand(ExecuteSelectLogo));
    private RelayCommand? _selectLogoCommand;
    private void ExecuteSelectLogo()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files (*.jpg, *.jpeg, *.jpe, *.jfif, *.png) | *.jpg; *.jpeg; *.jpe; *.jfif; *.png",
            Title = "اختر شعار المحل"
        };
        if (openFileDialog.ShowDialog() == true)
        {
            var bytes = File.ReadAllBytes(openFileDialog.FileName);
            // The whole image file is stored as Base64 text; cancelling the dialog keeps any
            // previous logo.
            StoreLogoBase64 = Convert.ToBase64String(bytes);
        }
    }

    public IRelayCommand CloseWizardCommand => _closeWizardCommand ?? (_closeWizardCommand = new RelayCommand(CloseWizard));
    private RelayCommand? _closeWizardCommand;

    [RelayCommand]
    private async Task SkipSetupAsync()
    {
        // Declining the confirmation returns without changing anything.
        if (!_messageBoxService.Confirm(
            "سيتم إنشاء النظام بأسعار وأرصدة افتراضية وقد لا تطابق السوق. هل أنت متأكد من التخطي؟",
            "تخطي معالج التهيئة"))
            return;

        // Uses fixed defaults instead of anything typed in the form; the prices match the field
        // initializers above, and no admin, items or contacts are created.
        var defaultCommand = new CompleteSetupWizardCommand(
                StoreName: "محل مجوهرات جديد",
                StoreAddress: "",
                TaxNumber: "",
                ContactPhone: "",
                UsdToIqdRate: 1500m,
                ManualGoldPrice24K: 125000m,
                ManualGoldPrice22K: 115000m,
                ManualGoldPrice21K: 110000m,
                ManualGoldPrice18K: 94000m,
                InitialCashInDrawer: 0m,
                InitialCashInDrawerUSD: 0m,
                InitialCashInBank: 0m,
                InitialCashInBankUSD: 0m,
                InitialGoldInVaultWeight: 0m,
                InitialGoldInVaultPieces: 0,
                Categories: null,
                Contacts: null,
                InitialItems: null,
                AdminUser: null,
                StoreLogoBase64: null);
            var success = await _mediator.Send(defaultCommand);
        if (!success)
        {
            ErrorMessage = "حدث خطأ أثناء إنشاء الإعدادات الافتراضية.";
            return;
        }

        // Same completion sequence as FinishSetup: mark complete, launch the shell, then close.
        IsSetupCompleted = true;
        RequestShellLaunch?.Invoke();
        RequestClose?.Invoke();
    }

    private void CloseWizard()
    {
        // After a completed setup only this window closes; closing an unfinished wizard requests
        // application shutdown.
        if (IsSetupCompleted)
        {
            RequestClose?.Invoke();
            return;
        }

        RequestAppShutdown?.Invoke();
    }

    private void UpdateStepVisibility()
    {
        IsStep1 = CurrentStep == 1;
        IsStep2 = CurrentStep == 2;
    }
}
