/*
 * Backs a screen for creating, renaming, re-typing and deleting trays, which are bulk gold items
 * loaded through a MediatR inventory query. PrepareEdit copies a tray into the form fields and
 * switches to edit mode. SaveTrayAsync then sends an update or a create command, posts a Telegram
 * notice, resets the form and reloads the list. Deletion is allowed only for empty trays after the
 * user confirms it. The save and delete commands are gated by the current user's admin flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;
using System.Threading.Tasks;
using MediatR;

namespace ZalvoFen.Wpf.ViewModels;

public partial class TrayManagementViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly ITelegramBotService _telegramBotService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// The same collection instance is refilled in place by LoadTraysAsync, so bindings to it keep
    /// working.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GoldItem> _existingTrays = new();

    /// <summary>
    /// Set only by PrepareEdit and cleared by CancelEdit. Save updates this tray only while it is
    /// non-null and IsEditMode is true.
    /// </summary>
    [ObservableProperty]
    private GoldItem? _selectedTray;

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private string _newTrayName = string.Empty;

    [ObservableProperty]
    private string _newTrayType = "جديد";
    
    // قائمة العيارات المتاحة
    public ObservableCollection<int> AvailableKarats { get; } = new() { 18, 21, 22, 24 };
    
    /// <summary>
    /// CancelEdit resets neither the karat nor the type, so the last edited values carry over to
    /// the next new tray.
    /// </summary>
    [ObservableProperty]
    private int _newTrayKarat = 21;

    public TrayManagementViewModel(IMediator mediator, ITelegramBotService telegramBotService, ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        // Starts loading without awaiting it, so the constructor returns before the list is
        // filled, and errors from this load are not observed here.
        _ = LoadTraysAsync();
    }

    /// <summary>
    /// These three properties derive from IsEditMode and raise no change events of their own, so
    /// OnIsEditModeChanged raises them.
    /// </summary>
    public string TitleText => IsEditMode ? "تعديل الصينية" : "إضافة صينية جديدة";
    public string ButtonText => IsEditMode ? "💾 حفظ التعديلات" : "➕ إنشاء الصينية";
    public System.Windows.Visibility CancelButtonVisibility => IsEditMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    partial void OnIsEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(CancelButtonVisibility));
    }

    [RelayCommand]
    public async Task LoadTraysAsync()
    {
        // IncludeOnlyBulk limits the result to tray items.
        var result = await _mediator.Send(new GetFilteredInventoryQuery { IncludeOnlyBulk = true });

        ExistingTrays.Clear();
        foreach (var item in result)
        {
            ExistingTrays.Add(item);
        }
    }

    [RelayCommand]
    private void PrepareEdit(GoldItem tray)
    {
        // Only values are copied into the form; the tray object stays unchanged until the update
        // command succeeds and the list is reloaded.
        SelectedTray = tray;
        NewTrayName = tray.ProductName;
        NewTrayType = tray.ItemType;
        NewTrayKarat = tray.Karat;
        IsEditMode = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        SelectedTray = null;
        NewTrayName = string.Empty;
        IsEditMode = false;
    }

    /// <summary>
    /// The command runs only when CanExecuteAdmin reports an admin user.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task DeleteTrayAsync(GoldItem tray)
    {
        // A tray holding any weight or any pieces is blocked before the confirmation prompt.
        if (tray.GrossWeight > 0m || tray.PieceCount > 0)
        {
            MessageBox.Show("لا يمكن حذف هذه الصينية لأنها تحتوي على قطع أو أوزان. يرجى إفراغها أولاً.", 
                "منع الحذف", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show("هل أنت متأكد من حذف هذه الصينية؟", "تأكيد الحذف", 
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm == MessageBoxResult.Yes)
        {
            var cmd = new DeleteGoldItemCommand(tray.Barcode, "حذف صينية فارغة");
            var success = await _mediator.Send(cmd);
            // A false result shows nothing and leaves the list as it was.
            if (success)
            {
                MessageBox.Show("تم حذف الصينية بنجاح.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadTraysAsync();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task SaveTrayAsync()
    {
        if (string.IsNullOrWhiteSpace(NewTrayName))
        {
            MessageBox.Show("يرجى إدخال اسم الصينية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(NewTrayType))
        {
            MessageBox.Show("يرجى إدخال نوع الصينية (مثال: مستعمل، كسر، جديد...).", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            bool result;
            // Edit mode without a selected tray falls through to creating a new tray.
            if (IsEditMode && SelectedTray != null)
            {
                // تحديث
                var cmd = new UpdateGoldItemCommand(
                    SelectedTray.Barcode,
                    NewTrayName,
                    NewTrayType,
                    NewTrayKarat,
                    SelectedTray.GrossWeight,
                    SelectedTray.NetWeight,
                    SelectedTray.LaborCost,
                    SelectedTray.StoneCost,
                    SelectedTray.SupplierName,
                    "تعديل بيانات الصينية",
                    SelectedTray.PieceCount);

                // The command resends the tray's current weights, costs, supplier and piece count,
                // so this form changes only the name, type and karat.
                result = await _mediator.Send(cmd);
                
                if (result)
                {
                    // The bot message is sent before the success box; the update already
                    // succeeded, so a failed notification is ignored.
                    try
                    {
                        await _telegramBotService.SendMessageAsync(
                            $"📝 <b>تم تعديل بيانات صينية</b>\n" +
                            $"الاسم: <b>{NewTrayName}</b>\n" +
                            $"النوع: {NewTrayType}\n" +
                            $"العيار: {NewTrayKarat}");
                    }
                    catch (Exception)
                    {
                    }
                    
                    MessageBox.Show("تم تعديل بيانات الصينية بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                // إنشاء
                decimal purity = ZalvoFen.Domain.Common.GoldHelper.GetPurity(NewTrayKarat);
                
                var cmd = new CreateGoldItemCommand(
                    string.Empty, // Let Handler generate it
                    NewTrayName,
                    NewTrayType,
                    NewTrayKarat, 
                    purity, 
                    0m, // وزن كلي 0
                    0m, // وزن صافي 0
                    0m, // مصنعية 0
                    0m, // أحجار 0
                    0m, // لصينية لا يوجد دمغة احتياطية
                    "System", // مورد افتراضي
                    0m, // عدد القطع (كميات) في الصينية
                    true, // إنشاء كصينية
                    0,
                    NewTrayType, // الملاحظة تحتوي على نوع الصينية (مستعمل، جديد، كسر)
                    "مشتريات من مورد (جديد)");

                var newBarcode = await _mediator.Send(cmd);
                // A null or empty barcode from the handler counts as failure: no notice, no
                // message, no reset and no reload.
                result = !string.IsNullOrEmpty(newBarcode);

                if (result)
                {
                    try
                    {
                        await _telegramBotService.SendMessageAsync(
                            $"🆕 <b>تم إنشاء صينية جديدة</b>\n" +
                            $"الاسم: <b>{NewTrayName}</b>\n" +
                            $"النوع: {NewTrayType}\n" +
                            $"العيار: {NewTrayKarat}");
                    }
                    catch (Exception)
                    {
                        // The tray already exists; a failed notification must not undo the success path.
                    }

                    MessageBox.Show("تم إنشاء الصينية بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // After a failed update or create, the form keeps its values and mode so the user can
            // retry.
            if (result)
            {
                CancelEdit();
                await LoadTraysAsync();
            }
        }
        catch (Exception)
        {
            // Exceptions from the commands or from the reload end here with a generic message,
            // which can follow a success message. Notification errors never reach this point.
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool CanExecuteAdmin()
    {
        // Read each time the commands query CanExecute.
        return _currentUserService.IsAdmin;
    }
}
