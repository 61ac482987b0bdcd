/*
 * Drives the main window: it holds the view model shown in the content area, switches it by screen
 * key, keeps some screens behind sign-in or the Admin role, and keeps the clock, user and license
 * display properties current. InitializeAsync asks the database through MediatR whether a first
 * administrator is needed and shows either the setup view or a login view whose events lead back
 * into the shell. After sign-in the shell re-reads the shared user session, starts a license check
 * and opens Home. Two dispatcher timers refresh the clock every second and re-check the license
 * every 30 minutes; a failed check locks the session and asks for activation or shuts the program
 * down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;

namespace ZalvoFen.Wpf;

public partial class MainShellViewModel : ObservableObject
{
    private readonly ILocalAuthService _authService;
    private readonly LocalLiveGoldPriceService _priceService;
    private readonly WpfCurrentUserService _currentUserService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Used to open a short-lived scope for each setup query, so scoped services resolved inside it
    /// are disposed when the query finishes.
    /// </summary>
    private readonly Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// The session is the source of truth for sign-in state, role and username; the bound
    /// properties below are copies taken at construction and after each sign-in.
    /// </summary>
    private readonly IUserSession _userSession;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Receives every screen key the shell switches to, so other services can read the active
    /// screen.
    /// </summary>
    private readonly ZalvoFen.Wpf.Services.ICurrentScreenService _currentScreenService;

    /// <summary>
    /// Bound to the content area; replacing it swaps the visible screen.
    /// </summary>
    [ObservableProperty]
    private object? _currentViewModel;

    /// <summary>
    /// Holds the last key that passed the checks in Navigate, or "POS" after an invoice is opened
    /// for edit.
    /// </summary>
    [ObservableProperty]
    private string _currentScreenKey = string.Empty;

    [ObservableProperty]
    private string _statusMessage = "جاهز - DravoVex";

    [ObservableProperty]
    private string _currentTime = DateTime.Now.ToString("HH:mm:ss");

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private string _currentUserRole = string.Empty;

    [ObservableProperty]
    private string _currentUsername = string.Empty;

    [ObservableProperty]
    private string _licenseStatusText = string.Empty;

    /// <summary>
    /// These three colours start grey and are replaced by UpdateLicenseStatus before the
    /// constructor returns.
    /// </summary>
    [ObservableProperty]
    private string _licenseStatusColor = "#6B7280";

    [ObservableProperty]
    private string _licenseStatusTextColor = "#1F2937";

    [ObservableProperty]
    private string _licenseStatusBackground = "#F3F1EC";

    /// <summary>True only when the authenticated user has the Admin role.</summary>
    public bool IsAdmin => CurrentUserRole == "Admin";


    public MainShellViewModel(
        ILocalAuthService authService,
        LocalLiveGoldPriceService priceService,
        ICurrentUserService currentUserService,
        INavigationService navigationService,
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopeFactory,
        IUserSession userSession,
        ILicenseService licenseService,
        ZalvoFen.Wpf.Services.ICurrentScreenService currentScreenService)
    {
        _authService = authService;
        _priceService = priceService;
        // The cast needs the registered ICurrentUserService to be a WpfCurrentUserService; any
        // other implementation throws InvalidCastException here.
        _currentUserService = (WpfCurrentUserService)currentUserService;
        _navigationService = navigationService;
        _scopeFactory = scopeFactory;
        _userSession = userSession;
        _licenseService = licenseService;
        _currentScreenService = currentScreenService;

        // Subscribe to the OpenFixationMessage broadcast.
        // This handles navigation to Wholesale when a daily fixation is clicked in PosViewModel
        WeakReferenceMessenger.Default.Register<OpenFixationMessage>(this, static (recipient, message) => ((MainShellViewModel)recipient).OnOpenFixation(message));

        // Initialize from session
        IsAuthenticated = _userSession.IsAuthenticated;
        // A missing role becomes an empty string, so IsAdmin is false until a session with the
        // Admin role is read.
        CurrentUserRole = _userSession.Role?.ToString() ?? string.Empty;
        CurrentUsername = _userSession.Username ?? string.Empty;
        // Sets the license text and colours from local state only; no online check runs at
        // construction.
        UpdateLicenseStatus();

        // Timer for UI Clock
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // DispatcherTimer raises Tick on the UI thread, so the bound clock property can be set
        // directly.
        timer.Tick += (s, e) =>
        {
            CurrentTime = DateTime.Now.ToString("HH:mm:ss");
        };
        timer.Start();

        // Background license verification every 30 minutes
        var licenseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(30)
        };
        // The async handler relies on CheckLicenseBackgroundAsync catching its own exceptions,
        // since nothing awaits this lambda.
        licenseTimer.Tick += async (s, e) =>
        {
            await CheckLicenseBackgroundAsync();
        };
        licenseTimer.Start();

        // Open the home screen once the dispatcher is free when a session already exists
        if (IsAuthenticated)
        {
            (System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(new Action(() =>
            {
                // Queued rather than called directly so Home opens after the constructor returns;
                // without Application.Current the current thread's dispatcher is used instead.
                Navigate("Home");
            }));
        }
    }

    /// <summary>
    /// Always shows a sign-in or setup view and leaves IsAuthenticated false, whatever the session
    /// held when the shell was built.
    /// </summary>
    public async Task InitializeAsync()
    {
        await ShowLoginOrSetupAsync();
    }

    private async Task ShowLoginOrSetupAsync()
    {
        try
        {
            // Check if any user exists in database inside a scope
            bool isSetupRequired;
            using (var scope = _scopeFactory.CreateScope())
            {
                // The mediator comes from the new scope so its handlers share that scope's
                // lifetime.
                var mediator = scope.ServiceProvider.GetRequiredService<MediatR.IMediator>();
                isSetupRequired = await mediator.Send(new ZalvoFen.Application.Features.Auth.IsSetupRequiredQuery());
            }

            if (isSetupRequired)
            {
                CurrentViewModel = _navigationService.NavigateTo<ZalvoFen.Wpf.ViewModels.InitialAdminSetupViewModel>();
            }
            else
            {
                // Each call makes a new login view model and attaches both handlers to it;
                // OnLoginSuccessInsideShell and OnSetupWizardRequestedInsideShell each detach one
                // of them.
                var login = _navigationService.NavigateTo<ZalvoFen.Wpf.ViewModels.LoginViewModel>();
                login.RequestShellLaunch += OnLoginSuccessInsideShell;
                login.RequestSetupWizardLaunch += OnSetupWizardRequestedInsideShell;
                CurrentViewModel = login;
            }
        }
        catch (Exception)
        {
            // Fallback to login view on database fetch failures
            var login = _navigationService.NavigateTo<ZalvoFen.Wpf.ViewModels.LoginViewModel>();
            login.RequestShellLaunch += OnLoginSuccessInsideShell;
            login.RequestSetupWizardLaunch += OnSetupWizardRequestedInsideShell;
            CurrentViewModel = login;
        }

        // Set after the view switch, so the authenticated shell chrome stays hidden while the
        // login or setup view is shown.
        IsAuthenticated = false;
    }

    private void OnLoginSuccessInsideShell()
    {
        // The login view model has already updated the session, so these reads pick up the new
        // user.
        IsAuthenticated = _userSession.IsAuthenticated;
        CurrentUserRole = _userSession.Role?.ToString() ?? string.Empty;
        CurrentUsername = _userSession.Username ?? string.Empty;

        // Unregister to avoid memory leaks
        if (CurrentViewModel is ZalvoFen.Wpf.ViewModels.LoginViewModel login)
        {
            // Only the sign-in handler is detached here; the wizard handler is detached when the
            // wizard is requested.
            login.RequestShellLaunch -= OnLoginSuccessInsideShell;
        }

        // Run background license check on login completion
        _ = CheckLicenseBackgroundAsync();

        // Return to home dashboard automatically
        Navigate("Home");
    }

    /// <summary>
    /// A sign-in inside the shell while the shop's setup is not complete (the first run, right
    /// after the first administrator was created) goes through the setup wizard, as the sign-in
    /// window does. The wizard opens over the shell and hands back to it; closing it unfinished
    /// ends the program.
    /// </summary>
    private void OnSetupWizardRequestedInsideShell()
    {
        if (CurrentViewModel is ZalvoFen.Wpf.ViewModels.LoginViewModel login)
        {
            login.RequestSetupWizardLaunch -= OnSetupWizardRequestedInsideShell;
        }

        // The window is resolved through the navigation service, so its view model is expected to
        // be set as DataContext there.
        var wizard = _navigationService.CreateWindow<ZalvoFen.Wpf.Views.Windows.SetupWizardWindow>();
        // The owner is the first open MainShellWindow, or null if none is open.
        wizard.Owner = System.Windows.Application.Current?.Windows.OfType<MainShellWindow>().FirstOrDefault();
        // ShowDialog blocks until the wizard closes, so the check below sees its final state.
        wizard.ShowDialog();
        // Only a SetupWizardViewModel reporting completion continues into the signed-in shell; any
        // other result leaves the login view in place.
        if (wizard.DataContext is ZalvoFen.Wpf.ViewModels.SetupWizardViewModel { IsSetupCompleted: true })
        {
            OnLoginSuccessInsideShell();
        }
    }

    /// <summary>
    /// Checks run in order: audit and missing-items keys need a session, the audit key opens a
    /// dialog instead of switching screens, admin-only keys are refused to non-admins, and only
    /// then is the key recorded and the view swapped. For example, "Reports" from a cashier shows
    /// the refusal box and changes nothing, while "MissingItems" from a signed-in user falls
    /// through to the map and opens MissingItemsViewModel.
    /// </summary>
    [RelayCommand]
    public void Navigate(string? parameter)
    {
        try
        {
        // منع التنقل إلى الجرد والمفقودات لغير المستخدمين المسجلين
        if (parameter == "InventoryAudit" || parameter == "MissingItems")
        {
            if (!_userSession.IsAuthenticated)
            {
                return;
            }

            if (parameter == "InventoryAudit")
            {
                // After the audit dialog call returns, whichever inventory screen is showing is
                // reloaded so it reflects the audit.
                ZalvoFen.Wpf.Views.InventoryAuditView.ShowAuditDialog(_navigationService);
                
                // إذا كانت الشاشة الحالية هي الجرد فسنقوم بتحديثها فوراً
                if (CurrentViewModel is ZalvoFen.Wpf.ViewModels.InventoryCommandCenterViewModel invVm)
                {
                    invVm.LoadDashboardAsync();
                }
                else if (CurrentViewModel is ZalvoFen.Wpf.ViewModels.MissingItemsViewModel missingVm)
                {
                    missingVm.LoadMissingItemsCommand.Execute(null);
                }
                return;
            }
        }

        // ✅ حوكمة RBAC مركزية: فرض منع الموظف العادي عن الشاشات الإدارية السيادية
        var adminOnlyScreens = new[] { "Users", "Settings", "Maintenance", "SystemLogs", "Dashboard", "VaultLog", "Vault", "SummaryOfAssets", "Employees", "Reports", "Accounting", "AiAnalytics", "Partners", "Tax", "Archive" };
        // Matching is exact and case-sensitive; a null key matches no admin screen.
        if (!IsAdmin && Array.Exists(adminOnlyScreens, s => s == parameter))
        {
            MessageBox.Show("عذراً، لا تملك الصلاحيات الكافية للوصول إلى هذه الشاشة.", "تم الرفض", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Recorded before the lookup, so a key missing from ScreenViewModels still updates the
        // screen key and status text while the current view stays.
        CurrentScreenKey = parameter;
        _currentScreenService.SetCurrentScreen(parameter);

        // Use a dictionary to map navigation keys to ViewModels
        if (ScreenViewModels.TryGetValue(parameter, out Type? viewModelType))
        {
            CurrentViewModel = _navigationService.NavigateTo(viewModelType);
        }

        StatusMessage = $"تم الانتقال إلى: {parameter}";
        }
        catch (Exception ex)
        {
            // Any exception from the checks or from building the view model ends here; properties
            // already set before the throw keep their new values.
            System.Windows.MessageBox.Show(
                ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Navigation"),
                "خطأ في النظام", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The message reaches the wholesale screen only if navigation actually produced a
    /// WholesaleSettlementViewModel; otherwise it is dropped.
    /// </summary>
    private void OnOpenFixation(OpenFixationMessage message)
    {
        Navigate("Wholesale");
        if (CurrentViewModel is ZalvoFen.Wpf.ViewModels.WholesaleSettlementViewModel wholesaleVm)
        {
            wholesaleVm.Receive(message);
        }
    }

    [RelayCommand]
    public void Maps(string? parameter)
    {
        // Same behaviour as Navigate under a second command name.
        Navigate(parameter);
    }

    /// <summary>
    /// Called by PosViewModel when user clicks "تعديل" on a sales invoice.
    /// Sequence: Create ViewModel → Hydrate Data → Update UI.
    /// This ensures PosViewModel is always in a valid state when displayed.
    /// </summary>
    public async Task NavigateToPOSForEditAsync(Guid invoiceId)
    {
        try
        {
            // The POS view model is built and loaded off-screen; if LoadForEditAsync throws, the
            // screen key and current view keep their previous values.
            var posVm = _navigationService.NavigateTo<ZalvoFen.Wpf.ViewModels.PosViewModel>();
            await posVm.LoadForEditAsync(invoiceId);

            // Only after data is fully loaded → update UI
            CurrentScreenKey = "POS";
            _currentScreenService.SetCurrentScreen("POS");
            CurrentViewModel = posVm;
            StatusMessage = "وضع تعديل فاتورة البيع";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "OpenInvoiceForEdit"),
                "خطأ في النظام", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Logs out and returns to the login (or setup) screen inside the shell.
    [RelayCommand]
    private async Task ShowLogin()
    {
        // Logging out first means the login view below starts from an empty session.
        _authService.Logout();
        await ShowLoginOrSetupAsync();
        // Cleared after the login view is in place, which also makes IsAdmin false.
        CurrentUserRole = string.Empty;
    }

    // 🚨 EMERGENCY LOCK / PANIC BUTTON
    [RelayCommand]
    private void EmergencyLock()
    {
        // Immediately log out and return to the login screen
        ShowLogin();
        // ShowLogin runs synchronously up to its first await, so this status and the warning box
        // may appear before the login view replaces the current screen.
        StatusMessage = "EMERGENCY LOCK ACTIVATED - SESSION TERMINATED";
        
        MessageBox.Show("تم تفعيل القفل الطوارئ - تم إنهاء الجلسة", "قفل الطوارئ", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Colour precedence: a tampered clock shows red even when activated, then activated shows
    /// green, an active trial shows amber, and everything else shows red. An activated copy with a
    /// tampered clock therefore shows red.
    /// </summary>
    private void UpdateLicenseStatus()
    {
        LicenseStatusText = _licenseService.GetLicenseStatusText();

        if (_licenseService.IsClockTampered())
        {
            LicenseStatusColor = "#DC2626"; // red
            LicenseStatusTextColor = "#B91C1C"; // red-700
            LicenseStatusBackground = "#FEE2E2"; // red-100
        }
        else if (_licenseService.IsActivated())
        {
            LicenseStatusColor = "#16A34A"; // emerald
            LicenseStatusTextColor = "#15803D"; // emerald-700
            LicenseStatusBackground = "#DCFCE7"; // emerald-100
        }
        else if (_licenseService.IsTrialActive())
        {
            LicenseStatusColor = "#D97706"; // amber
            LicenseStatusTextColor = "#B45309"; // amber-700
            LicenseStatusBackground = "#FEF3C7"; // amber-100
        }
        else
        {
            LicenseStatusColor = "#DC2626"; // red
            LicenseStatusTextColor = "#B91C1C"; // red-700
            LicenseStatusBackground = "#FEE2E2"; // red-100
        }
    }

    /// <summary>
    /// Activated copies are checked online and non-activated copies against the trial; either
    /// failure shows a message, locks the session, then opens the activation window. Exceptions are
    /// swallowed, so a failed check leaves the previous license display in place.
    /// </summary>
    private async Task CheckLicenseBackgroundAsync()
    {
        try
        {
            if (_licenseService.IsActivated())
            {
                var (isValid, status) = await _licenseService.CheckLicenseOnlineAsync();
                // Refreshed after the online call so the display reflects any change that check
                // made to the license state.
                UpdateLicenseStatus();
                if (!isValid)
                {
                    MessageBox.Show($"فشل التحقق من الترخيص: {status}\nتم إلغاء تفعيل نسخة البرنامج.", "خطأ في الترخيص", MessageBoxButton.OK, MessageBoxImage.Error);
                    EmergencyLock();
                    var act = _navigationService.CreateWindow<ZalvoFen.Wpf.Views.ActivationWindow>();
                    var res = act.ShowDialog();
                    // Both false and null from ShowDialog count as not activated and end the
                    // program.
                    if (res != true)
                    {
                        System.Windows.Application.Current?.Shutdown();
                    }
                }
            }
            else
            {
                UpdateLicenseStatus();
                if (!_licenseService.IsTrialActive())
                {
                    MessageBox.Show("انتهت الفترة التجريبية للبرنامج. يرجى تفعيل النسخة للمتابعة.", "انتهت الفترة التجريبية", MessageBoxButton.OK, MessageBoxImage.Warning);
                    EmergencyLock();
                    var act = _navigationService.CreateWindow<ZalvoFen.Wpf.Views.ActivationWindow>();
                    var res = act.ShowDialog();
                    if (res != true)
                    {
                        System.Windows.Application.Current?.Shutdown();
                    }
                }
            }
        }
        catch (Exception)
        {
            // Silently catch background exceptions
        }
    }

    /// <summary>
    /// Maps screen keys to view model types for Navigate; keys absent here change only the screen
    /// key and status text.
    /// </summary>
    private static readonly Dictionary<string, Type> ScreenViewModels = new()
    {
        ["Home"] = typeof(HomeViewModel),
        ["POS"] = typeof(PosViewModel),
        ["Returns"] = typeof(TradeInSettlementViewModel),
        ["Inventory"] = typeof(InventoryCommandCenterViewModel),
        ["Barcode"] = typeof(BarcodePrintingViewModel),
        ["Manufacturing"] = typeof(ManufacturingCommandCenterViewModel),
        ["Reports"] = typeof(FinancialReportsViewModel),
        ["AiAnalytics"] = typeof(AiAnalyticsViewModel),
        ["Archive"] = typeof(InvoicesArchiveViewModel),
        ["ZReport"] = typeof(EndOfDayZReportViewModel),
        ["Ledger"] = typeof(CustomerLedgerViewModel),
        ["AgingReport"] = typeof(AgingReportViewModel),
        ["GoldMovement"] = typeof(GoldMovementReportViewModel),
        ["SummaryOfAssets"] = typeof(SummaryOfAssetsViewModel),
        ["Repair"] = typeof(JewelryRepairViewModel),
        ["VaultLog"] = typeof(VaultLedgerViewModel),
        ["Vault"] = typeof(VaultManagementViewModel),
        ["MissingItems"] = typeof(MissingItemsViewModel),
        ["Users"] = typeof(UserManagementViewModel),
        ["Settings"] = typeof(SystemSettingsViewModel),
        ["PhysicalGoldBalance"] = typeof(PhysicalGoldBalanceViewModel),
        ["Maintenance"] = typeof(SystemMaintenanceViewModel),
        ["Dashboard"] = typeof(DashboardViewModel),
        ["Suppliers"] = typeof(SuppliersViewModel),
        ["Purchases"] = typeof(PurchaseEntryViewModel),
        ["ScrapVault"] = typeof(ScrapVaultViewModel),
        ["Expenses"] = typeof(ExpensesViewModel),
        ["Wholesale"] = typeof(WholesaleSettlementViewModel),
        ["Workshops"] = typeof(WorkshopsViewModel),
        ["VaultTransfer"] = typeof(InternalTransfersViewModel),
        ["Accounting"] = typeof(ChartOfAccountsViewModel)
    };
}
