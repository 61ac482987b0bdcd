using System.Windows;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalvoFen.Application;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Auth;
using ZalvoFen.Infrastructure;
using ZalvoFen.Persistence;
using ZalvoFen.Persistence.Services;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.ViewModels;
using ZalvoFen.Wpf.Views;
using ZalvoFen.Wpf.Views.Windows;

namespace ZalvoFen.Wpf;

/// <summary>
/// Start-up: arguments, settings, the host with every layer's services, the database readiness
/// check, the hosted services, then sign-in. An empty database (no user yet) opens the shell on
/// the first-administrator screen; otherwise the sign-in window opens, which leads to the setup
/// wizard or the shell. On exit the silent backup runs and the host stops.
/// </summary>
public partial class App : System.Windows.Application
{
    public static IHost? AppHost { get; private set; }

    private RuntimeApplicationConfiguration? _settings;
    private bool _hostStarted;
    private bool _commercialStartup;
    private bool _exitDone;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var mode = DatabaseStartupModeResolver.Resolve(e.Args);
        var suppressExternalHostedServices = RuntimeStartupOptions.SuppressExternalHostedServices(e.Args);

        string connectionString;
        try
        {
            _settings = RuntimeApplicationConfiguration.Load(AppContext.BaseDirectory,
                requireRuntimeConnection: mode == DatabaseStartupMode.Runtime);
            connectionString = DatabaseStartupModeResolver.ResolveConnectionString(mode, _settings.Configuration,
                () => DatabaseStartupModeResolver.LoadMigrationConnectionString(
                    DatabaseStartupModeResolver.GetAdministrativeConfigurationPath(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))))!;
        }
        catch (Exception ex) when (ex is ApplicationSettingsException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "DravoVex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            MessageBox.Show("لا يوجد اتصال إداري بقاعدة البيانات لوضع الترقية. أضف الاتصال الإداري المعتمد أو شغّل البرنامج على حاسوب قاعدة البيانات.",
                "DravoVex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        try
        {
            AppHost = BuildHost(e.Args, _settings.Configuration, connectionString);

            if (!await CheckDatabaseReadinessAsync(mode, connectionString))
                return;
            _commercialStartup = true;

            if (!suppressExternalHostedServices)
            {
                await AppHost.StartAsync();
                _hostStarted = true;
                AppHost.Services.GetRequiredService<IOtaUpdateService>().StartBackgroundChecks();
            }

            await AppHost.Services.GetRequiredService<IRegisterSessionService>().RefreshAsync();
            await AppHost.Services.GetRequiredService<LocalLiveGoldPriceService>().UpdatePriceAsync();

            await ShowSignInAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Startup"), "DravoVex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private static IHost BuildHost(string[] args, IConfiguration configuration, string connectionString)
    {
        var clientVersion = typeof(App).Assembly.GetName().Version!.ToString(3);
        var isSingleShopMode = string.Equals(configuration["InventoryAudit:SingleShopMode"], "true", StringComparison.OrdinalIgnoreCase);

        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration(builder =>
            {
                // The settings already loaded (shipped file + per-user copy, secrets decrypted).
                builder.Sources.Clear();
                builder.AddConfiguration(configuration);
            })
            .ConfigureServices((context, services) =>
            {
                services.AddApplication();
                services.AddPersistence(connectionString, clientVersion, isSingleShopMode);
                services.AddInfrastructure(context.Configuration);
                AddWpfServices(services);
            })
            .Build();
    }

    /// <summary>
    /// What the WPF layer provides: the signed-in user, the shell and the stateful services as
    /// singletons; view models and windows are resolved anew each time (INavigationService).
    /// </summary>
    private static void AddWpfServices(IServiceCollection services)
    {
        services.AddSingleton<WpfCurrentUserService>();
        services.AddSingleton<ICurrentUserService>(sp => sp.GetRequiredService<WpfCurrentUserService>());
        services.AddSingleton<MainShellViewModel>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILocalAuthService, LocalAuthService>();
        services.AddSingleton<IMessageBoxService, MessageBoxService>();
        services.AddSingleton<IRegisterSessionService, RegisterSessionService>();
        services.AddSingleton<ICurrentScreenService, CurrentScreenService>();
        services.AddSingleton<CartTransferService>();
        services.AddSingleton<ScreenRegistry>();
        services.AddSingleton<IAiScreenAssistantService, AiScreenAssistantService>();
        // The shop's saved prices serve the screens and the handlers alike (a till total must match the
        // invoice the handler prices), in place of the library's fixed table; one instance, so its
        // subscribers hear every UpdatePriceAsync after a save in the settings.
        services.AddSingleton<LocalLiveGoldPriceService>();
        services.AddSingleton<IGoldPriceService>(sp => sp.GetRequiredService<LocalLiveGoldPriceService>());
        services.AddSingleton<IBarcodePrinterService, WpfBarcodePrinterService>();
        services.AddSingleton<IInventoryAuditApprovalCredentialStore>(_ => new DpapiInventoryAuditApprovalCredentialStore());
        services.AddScoped<IAutoBackupService, AutoBackupService>();
        services.AddTransient<ISupplierPrintService, SupplierPrintService>();
        services.AddTransient<ITransactionReversalService, TransactionReversalService>();
        services.AddTransient<IInventoryAuditApprovalCredentialPrompt, InventoryAuditApprovalCredentialPrompt>();
        services.AddTransient<IInventoryAuditMissingRecoveryPrompt, InventoryAuditMissingRecoveryPrompt>();
        services.AddTransient<IInventoryAuditClosePrompt, InventoryAuditClosePrompt>();
        services.AddTransient<IInventoryAuditSettlementConfirmationPrompt, InventoryAuditSettlementConfirmationPrompt>();
        services.AddTransient<IPrintService, PrintService>();
        services.AddTransient<IExcelExportService, ExcelExportService>();
        services.AddSingleton<IOtaUpdateService, OtaUpdateService>();

        // View models shown in the shell or in their own windows.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<InitialAdminSetupViewModel>();
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<PosViewModel>();
        services.AddTransient<TradeInSettlementViewModel>();
        services.AddTransient<InventoryCommandCenterViewModel>();
        services.AddTransient<BarcodePrintingViewModel>();
        services.AddTransient<ManufacturingCommandCenterViewModel>();
        services.AddTransient<FinancialReportsViewModel>();
        services.AddTransient<AiAnalyticsViewModel>();
        services.AddTransient<InvoicesArchiveViewModel>();
        services.AddTransient<EndOfDayZReportViewModel>();
        services.AddTransient<CustomerLedgerViewModel>();
        services.AddTransient<AgingReportViewModel>();
        services.AddTransient<GoldMovementReportViewModel>();
        services.AddTransient<SummaryOfAssetsViewModel>();
        services.AddTransient<JewelryRepairViewModel>();
        services.AddTransient<VaultLedgerViewModel>();
        services.AddTransient<VaultManagementViewModel>();
        services.AddTransient<MissingItemsViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<SystemSettingsViewModel>();
        services.AddTransient<PhysicalGoldBalanceViewModel>();
        services.AddTransient<SystemMaintenanceViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<SuppliersViewModel>();
        services.AddTransient<PurchaseEntryViewModel>();
        services.AddTransient<ScrapVaultViewModel>();
        services.AddTransient<ExpensesViewModel>();
        services.AddTransient<WholesaleSettlementViewModel>();
        services.AddTransient<WorkshopsViewModel>();
        services.AddTransient<InternalTransfersViewModel>();
        services.AddTransient<ChartOfAccountsViewModel>();
        services.AddTransient<InventoryAuditViewModel>();
        services.AddTransient<TrayManagementViewModel>();

        // Windows.
        services.AddTransient<MainShellWindow>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<SetupWizardWindow>();
        services.AddTransient<ActivationWindow>();
        services.AddTransient<TrayManagementWindow>();
    }

    /// <summary>
    /// Checks the schema; offers creation or upgrade where the policy allows it, then lets the
    /// commercial start go ahead only on a current database. False: the user was told and the
    /// application is shutting down.
    /// </summary>
    private async Task<bool> CheckDatabaseReadinessAsync(DatabaseStartupMode mode, string connectionString)
    {
        var runner = DatabaseStartupModeResolver.CreateUpgradeRunner(mode,
            AppHost!.Services.GetRequiredService<ISafeDatabaseUpgradeRunner>());
        var result = await runner.CheckStatusAsync();

        if (RuntimeDatabaseReadinessPolicy.CanOfferStartupCreation(result, connectionString))
        {
            new StartupDatabaseCreationWindow(result.DatabaseName ?? string.Empty,
                () => runner.PerformStartupDatabaseCreationAsync()).ShowDialog();
            result = await runner.CheckStatusAsync();
        }

        if (RuntimeDatabaseReadinessPolicy.CanOfferStartupUpgrade(result, connectionString))
        {
            Func<Task<UpgradeExecutionResult>> upgrade = runner is SafeDatabaseUpgradeRunner administrativeRunner
                ? () => administrativeRunner.PerformStartupUpgradeAsync()
                : () => runner.PerformUpgradeAsync(_settings!["DatabaseSettings:UpgradeBackupDirectory"]);
            new StartupDatabaseUpgradeWindow(result.DatabaseName ?? string.Empty, upgrade).ShowDialog();
            result = await runner.CheckStatusAsync();
        }

        return RuntimeDatabaseReadinessPolicy.TryStartCommercialStartup(result, connectionString,
            message => MessageBox.Show(message, "DravoVex", MessageBoxButton.OK, MessageBoxImage.Error),
            Shutdown);
    }

    /// <summary>
    /// Only the shell's own path can create the first administrator, so a database without users
    /// opens the shell on that screen; a shop that has users signs in through the sign-in window
    /// (licence gate, setup wizard, start-up backup).
    /// </summary>
    private async Task ShowSignInAsync()
    {
        var services = AppHost!.Services;
        bool isSetupRequired;
        using (var scope = services.CreateScope())
            isSetupRequired = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new IsSetupRequiredQuery());

        EventManager.RegisterClassHandler(typeof(MainShellWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnShellLoaded));
        // From here on the program ends when its last window closes (sign-in windows close
        // themselves once the next window is open).
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        var navigation = services.GetRequiredService<INavigationService>();
        if (isSetupRequired)
        {
            navigation.CreateWindow<MainShellWindow>().Show();
            await services.GetRequiredService<MainShellViewModel>().InitializeAsync();
        }
        else
        {
            navigation.CreateWindow<LoginWindow>().Show();
        }
    }

    /// <summary>
    /// The shell becomes the main window (owner of the dialogs). Closing it ends the process
    /// (MainShellWindow.OnClosed), so the exit work runs from its Closed event.
    /// </summary>
    private void OnShellLoaded(object sender, RoutedEventArgs e)
    {
        var shell = (Window)sender;
        MainWindow = shell;
        shell.Closed -= OnShellClosed;
        shell.Closed += OnShellClosed;
    }

    private void OnShellClosed(object? sender, EventArgs e) => RunExit();

    protected override void OnExit(ExitEventArgs e)
    {
        RunExit();
        base.OnExit(e);
    }

    /// <summary>
    /// The silent backup (only once the database was found ready), then the host stops. Runs once,
    /// whichever way the program ends.
    /// </summary>
    private void RunExit()
    {
        if (_exitDone) return;
        _exitDone = true;

        var host = AppHost;
        if (host != null)
        {
            if (_commercialStartup)
            {
                try
                {
                    using var scope = host.Services.CreateScope();
                    var backup = scope.ServiceProvider.GetRequiredService<IAutoBackupService>();
                    // Off the UI thread, so the backup's awaits do not wait for this blocked dispatcher.
                    Task.Run(backup.ExecuteSilentBackupAsync).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Closing is never blocked by a backup failure; it is logged.
                    UserErrorMessages.Log(ex, "ExitBackup");
                }
            }

            if (_hostStarted)
                Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
            host.Dispose();
        }
        _settings?.Dispose();
    }
}
