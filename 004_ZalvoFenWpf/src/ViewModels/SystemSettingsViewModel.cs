/*
 * Backs a settings screen. On construction it pulls the stored system settings and pricing rules
 * through the mediator into observable properties, and its relay commands push edits back, each
 * behind the same admin check. Settings are saved as one flat command, while pricing rules are
 * saved or deleted one at a time, based on the selected rule. Other commands load a logo image as
 * a Base64 string, probe the scale connection with the current port and baud rate, and run a
 * database backup into a fixed folder. Failures are reported to the user through message boxes
 * rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MediatR;
using System;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Application.Common.Interfaces;
using System.Threading.Tasks;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Domain.Entities;
using System.Printing;
using System.Linq;

using Microsoft.Win32;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class SystemSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The four services come from the constructor; the mediator carries every read and write
        /// of settings, rules and backups.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly IGoldPriceService _goldPriceService;
        private readonly IScaleService _scaleService;
        /// <summary>
        /// Its IsAdmin flag is read both by CanExecuteAdmin and again inside each command body.
        /// </summary>
        private readonly ICurrentUserService _currentUserService;

        // ✅ معلومات المنشأة
        [ObservableProperty] private string _storeName = "";
        [ObservableProperty] private string _storeAddress = "";
        /// <summary>
        /// Holds the logo image bytes as Base64 text; SelectLogo sets it, and it is sent unchanged
        /// as the last argument of the save command.
        /// </summary>
        [ObservableProperty] private string _storeLogoBase64 = "";
        [ObservableProperty] private string _taxNumber = "";
        [ObservableProperty] private string _phoneNumber = "";

        // ✅ الإعدادات المالية
        [ObservableProperty] private decimal _vatRate;
        [ObservableProperty] private decimal _nisabThreshold;

        // ✅ مفاتيح الـ API والربط الخارجي
        [ObservableProperty] private string _lastBackupDate = "غير متوفر";
        /// <summary>
        /// LastBackupDate above is display text, not a date: it holds the fallback text until a
        /// backup time is known, then year/month/day hours:minutes in 24-hour form.
        /// </summary>
        [ObservableProperty] private string _goldApiKey = "";
        [ObservableProperty] private string _geminiApiKey = "";
        [ObservableProperty] private decimal _usdToIqdExchangeRate = 1500m;
        /// <summary>
        /// Backing field for the hand-written EurToIqdExchangeRate property below, so it has no
        /// generated property of its own.
        /// </summary>
        private decimal eurToIqdExchangeRate = 1600m;
        [ObservableProperty] private string _telegramBotToken = "";
        [ObservableProperty] private string _telegramChatId = "";

        // ✅ إعدادات أسعار الذهب اليدوية
        [ObservableProperty] private decimal _manualGoldPrice = 110000m;
        [ObservableProperty] private decimal _manualGoldPrice24K = 125000m;
        [ObservableProperty] private decimal _manualGoldPrice22K = 115000m;
        [ObservableProperty] private decimal _manualGoldPrice18K = 94000m;
        [ObservableProperty] private bool _isManualGoldPrice = true;
        /// <summary>
        /// The default equals the grams in one troy ounce; loading replaces it with the stored
        /// value.
        /// </summary>
        [ObservableProperty] private decimal _ounceWeight = 31.1034768m;

        // ✅ إعدادات الفاتورة والتقريب والطباعة
        [ObservableProperty] private int _autoRoundDigits = 3;
        [ObservableProperty] private string _invoiceNote = "البضاعة المباعة لا ترد ولا تستبدل بعد مرور ثلاثة أيام من تاريخ الفاتورة.";

        // ✅ إعدادات الميزان الرقمي
        [ObservableProperty] private string _scaleComPort = "";
        [ObservableProperty] private int _scaleBaudRate = 9600;
        
        // ✅ الإعدادات الجديدة
        [ObservableProperty] private decimal? _fixedLaborPerGram;
        [ObservableProperty] private bool _enablePricingRules;

        /// <summary>
        /// Replaced as a whole collection on load, so bindings see one property change rather than
        /// item-by-item additions.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PricingRuleItemViewModel> _pricingRules = new ObservableCollection<PricingRuleItemViewModel>();

        /// <summary>
        /// The rule that the add, delete and save-rule commands act on; adding sets it to the new
        /// rule, deleting clears it.
        /// </summary>
        [ObservableProperty]
        private PricingRuleItemViewModel? _selectedPricingRule;

        /// <summary>
        /// Written out by hand with a plain OnPropertyChanged call, so unlike the generated
        /// properties it raises a change on every set, even when the value is unchanged.
        /// </summary>
        public decimal EurToIqdExchangeRate
        {
            get => eurToIqdExchangeRate;
            set
            {
                eurToIqdExchangeRate = value;
                OnPropertyChanged(nameof(EurToIqdExchangeRate));
            }
        }

        /// <summary>
        /// Shared CanExecute for every command; each body repeats the check, so a call that reaches
        /// Execute without a fresh CanExecute query still stops with a message.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        public SystemSettingsViewModel(IMediator mediator, IGoldPriceService goldPriceService, IScaleService scaleService, ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _goldPriceService = goldPriceService;
            _scaleService = scaleService;
            _currentUserService = currentUserService;
            // Started without being awaited, so the constructor returns before any values arrive
            // and the properties fill in as the queries complete; errors are caught inside the
            // method.
            LoadSettingsAsync();
        }

        private async System.Threading.Tasks.Task LoadSettingsAsync()
        {
            try
            {
                // Settings come first and rules second; if the settings query throws, the rules
                // are never requested and the collection keeps its empty initial value.
                var dto = await _mediator.Send(new GetSystemSettingsQuery());
                StoreName = dto.StoreName;
                StoreAddress = dto.StoreAddress;
                StoreLogoBase64 = dto.StoreLogoBase64;
                TaxNumber = dto.TaxNumber;
                PhoneNumber = dto.ContactPhone;
                VatRate = dto.VatRate;
                NisabThreshold = dto.ZakatNisab;
                // Null keys and tokens become empty strings so text bindings never receive null.
                GoldApiKey = dto.GoldApiKey ?? "";
                GeminiApiKey = dto.GeminiApiKey ?? "";
                UsdToIqdExchangeRate = dto.UsdToIqdRate;
                EurToIqdExchangeRate = dto.EurToIqdRate;
                TelegramBotToken = dto.TelegramBotToken ?? "";
                TelegramChatId = dto.TelegramChatId ?? "";
                ManualGoldPrice = dto.ManualGoldPrice;
                ManualGoldPrice24K = dto.ManualGoldPrice24K;
                ManualGoldPrice22K = dto.ManualGoldPrice22K;
                ManualGoldPrice18K = dto.ManualGoldPrice18K;
                IsManualGoldPrice = dto.IsManualGoldPrice;
                OunceWeight = dto.OunceWeight;
                // A blank stored note, or one containing the same word used as the error dialog
                // title, is replaced with a default note; this default differs from the field's
                // initial text.
                InvoiceNote = string.IsNullOrWhiteSpace(dto.InvoiceNote) || dto.InvoiceNote.Contains("خطأ") ? "البضاعة المباعة لا ترد ولا تستبدل بعد مرور ثلاثة أيام على الشراء." : dto.InvoiceNote;

                // LastBackup may be null, and then the fallback text is kept.
                LastBackupDate = dto.LastBackup?.ToString("yyyy/MM/dd HH:mm") ?? "غير متوفر";

                ScaleComPort = dto.ScaleComPort;
                ScaleBaudRate = dto.ScaleBaudRate;
                AutoRoundDigits = dto.AutoRoundDigits;
                FixedLaborPerGram = dto.FixedLaborPerGram;
                EnablePricingRules = dto.EnablePricingRules;

                var rules = await _mediator.Send(new GetPricingRulesQuery());
                // Each loaded entity is wrapped through FromEntity, keeping the order the query
                // returns.
                PricingRules = new ObservableCollection<PricingRuleItemViewModel>(rules.Select(PricingRuleItemViewModel.FromEntity));
            }
            catch (Exception) { MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async System.Threading.Tasks.Task SaveSettingsAsync()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                // Only the store name is checked; every other field goes to the command as it is.
                if (string.IsNullOrWhiteSpace(StoreName)) { MessageBox.Show("يرجى إدخال بيانات صحيحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

                // Arguments are positional, so their order must match the command's parameter list
                // exactly; the Gemini key and the logo sit near the end, apart from the other keys
                // and store fields.
                bool success = await _mediator.Send(new SaveSystemSettingsCommand(
                    StoreName, StoreAddress, TaxNumber, PhoneNumber, VatRate, NisabThreshold, GoldApiKey,
                    UsdToIqdExchangeRate, EurToIqdExchangeRate, TelegramBotToken, TelegramChatId, 
                    ManualGoldPrice, ManualGoldPrice24K, ManualGoldPrice22K, ManualGoldPrice18K, IsManualGoldPrice, OunceWeight,
                    InvoiceNote, AutoRoundDigits, ScaleComPort, ScaleBaudRate, GeminiApiKey, FixedLaborPerGram, EnablePricingRules, StoreLogoBase64
                ));

                // On false nothing is shown and the gold price service is not called.
                if (success)
                {
                    // Called only after the save reports success and before the success message,
                    // so an exception here skips that message and lands in the catch.
                    await _goldPriceService.UpdatePriceAsync();
                    MessageBox.Show("تم حفظ إعدادات النظام بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { MessageBox.Show(UserErrorMessages.From(ex, "SystemSettings")); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private void SelectLogo()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Title = "اختيار صورة الشعار",
                    Filter = "Image Files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All files (*.*)|*.*",
                    Multiselect = false
                };

                // ShowDialog returns a nullable bool; cancelling or closing gives false or null,
                // and the logo stays as it was.
                if (openFileDialog.ShowDialog() == true)
                {
                    byte[] imageBytes = File.ReadAllBytes(openFileDialog.FileName);
                    // Strict greater-than against 2 × 1024 × 1024 = 2,097,152 bytes: a file of
                    // exactly that size is accepted, one byte more is rejected and the previous
                    // logo stays. Base64 grows data by a third, so the largest accepted file
                    // yields about 2.8 million characters.
                    if (imageBytes.Length > 2 * 1024 * 1024) // Limit to 2MB
                    {
                        MessageBox.Show("حجم الصورة كبير جداً. يرجى اختيار صورة حجمها أقل من 2 ميغابايت.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    StoreLogoBase64 = Convert.ToBase64String(imageBytes);
                }
            }
            catch (Exception) { MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async System.Threading.Tasks.Task TestScaleAsync()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                if (string.IsNullOrWhiteSpace(ScaleComPort)) { MessageBox.Show("يرجى إدخال منفذ الميزان (مثل COM1).", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                
                // Any existing connection is dropped first, then there is a 500 ms pause before
                // reconnecting with the values currently on screen, which may not be saved yet.
                await _scaleService.DisconnectAsync();
                await System.Threading.Tasks.Task.Delay(500);

                string lastError = "";
                // The lambda keeps only the latest error text raised, and it is subscribed just
                // for the duration of the ConnectAsync call.
                Action<string> errHandler = (err) => lastError = err;

                _scaleService.OnError += errHandler;
                await _scaleService.ConnectAsync(ScaleComPort, ScaleBaudRate);
                _scaleService.OnError -= errHandler;
                
                // Success is judged from IsConnected after the call, not from ConnectAsync itself;
                // lastError only adds detail to the failure message.
                if (_scaleService.IsConnected)
                    MessageBox.Show("تم الاتصال بالميزان بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(string.IsNullOrEmpty(lastError) ? "فشل الاتصال بالميزان. يرجى التأكد من الإعدادات." : $"فشل الاتصال بالميزان. التفاصيل: \n{lastError}", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception) { MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async System.Threading.Tasks.Task ExecuteBackupAsync()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            try
            {
                // The backup handler accepts only this folder (or one under it), so the dialog opens there.
                var backupFolder = @"C:\ProgramData\ZalvoFen\Backups";
                // CreateDirectory does nothing if the folder already exists, so the dialog always
                // has a valid starting folder.
                Directory.CreateDirectory(backupFolder);
                var saveFileDialog = new SaveFileDialog
                {
                    InitialDirectory = backupFolder,
                    FileName = $"ZalvoFen_Backup_{DateTime.Now:yyyyMMdd}",
                    DefaultExt = ".bak",
                    Filter = "Database Backup (.bak)|*.bak"
                };

                // Cancelling sends no command and leaves LastBackupDate unchanged.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Only the folder of the chosen file is passed on, so the file name typed in
                    // the dialog, such as ZalvoFen_Backup_20240101.bak, is not what gets
                    // written. A null folder becomes an empty string.
                    string? directory = Path.GetDirectoryName(saveFileDialog.FileName);
                    await _mediator.Send(new BackupDatabaseCommand(directory ?? ""));
                    // The shown time is the local clock after the command returns, not a value
                    // read back from the store.
                    LastBackupDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
                    MessageBox.Show("تم إنشاء النسخة الاحتياطية بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { MessageBox.Show(UserErrorMessages.From(ex, "Settings.Backup"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private void AddPricingRule()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Defaults for a new rule, which exists only in the list until the save-rule command
            // sends it. Priority is the current count, so with three rules listed the new one gets
            // 3; deletions do not renumber the others.
            var newRule = new PricingRuleItemViewModel
            {
                Name = "قاعدة تسعير جديدة",
                Karat = 21,
                MaxWeight = 5m,
                FlatFeePerPiece = 25000m,
                IsActive = true,
                Priority = PricingRules.Count
            };
            PricingRules.Add(newRule);
            // Selecting the new rule right away lets the save-rule command act on it without
            // another click.
            SelectedPricingRule = newRule;
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async System.Threading.Tasks.Task DeletePricingRuleAsync()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            if (SelectedPricingRule == null)
            {
                MessageBox.Show("يرجى اختيار قاعدة تسعير أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only an explicit Yes continues; No or closing the box returns with nothing changed.
            if (MessageBox.Show("هل أنت متأكد من رغبتك في الحذف؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                // An empty Id means the rule was added here and never saved, so it is only removed
                // from the list.
                if (SelectedPricingRule.Id != Guid.Empty)
                {
                    await _mediator.Send(new DeletePricingRuleCommand(SelectedPricingRule.Id));
                }
                // Removal comes after the delete command returns, so if that command throws, the
                // rule stays in the list and stays selected.
                PricingRules.Remove(SelectedPricingRule);
                SelectedPricingRule = null;
            }
            catch (Exception) { MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async System.Threading.Tasks.Task SavePricingRuleAsync()
        {
            if (!_currentUserService.IsAdmin) { MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            if (SelectedPricingRule == null)
            {
                MessageBox.Show("يرجى اختيار قاعدة تسعير لحفظها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only negative values are rejected; a zero fee or zero weight passes, and name and
            // karat are not checked.
            if (SelectedPricingRule.FlatFeePerPiece < 0 || SelectedPricingRule.MaxWeight < 0)
            {
                MessageBox.Show("يرجى إدخال قيم صحيحة للوزن أو الأجرة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // An empty Id is sent as null, marking the rule as new; a saved rule passes its
                // own Id.
                bool success = await _mediator.Send(new SavePricingRuleCommand(
                    SelectedPricingRule.Id == Guid.Empty ? null : SelectedPricingRule.Id,
                    SelectedPricingRule.Name,
                    SelectedPricingRule.Karat,
                    SelectedPricingRule.ItemType,
                    SelectedPricingRule.MaxWeight,
                    SelectedPricingRule.FlatFeePerPiece,
                    SelectedPricingRule.IsActive,
                    SelectedPricingRule.Priority
                ));

                // Assign a new ID if created
                if (success && SelectedPricingRule.Id == Guid.Empty)
                {
                    // The command returns only a bool, so the rules are read again and the one
                    // with the latest CreatedAt is taken as this rule.
                    var rules = await _mediator.Send(new GetPricingRulesQuery());
                    // For example, with rules created at 10:00 and 10:05 the 10:05 one supplies
                    // the Id; if the query returns nothing, no Id is assigned and the rule is
                    // still sent as new on the next save.
                    var savedRule = rules.OrderByDescending(r => r.CreatedAt).FirstOrDefault();
                    if (savedRule != null)
                    {
                        SelectedPricingRule.Id = savedRule.Id;
                    }
                }

                // The success message appears only when the command returns true.
                if (success)
                    MessageBox.Show("تم حفظ قاعدة التسعير بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception) { MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
