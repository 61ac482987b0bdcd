/*
 * Backs a workshop screen that lists workshops, adds new ones and records debt payments, all
 * through MediatR requests. The toolkit's source generator turns the annotated fields into
 * bindable properties and each RelayCommand method into a command. The add and pay commands are
 * enabled only for admins, and each successful change reloads the list so it shows the stored
 * balances.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Workshops;
using MediatR;
using System.Collections.ObjectModel;
using System.Windows;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class WorkshopsViewModel : ObservableValidator
    {
        private readonly IMediator _mediator;
        private readonly ICurrentUserService _currentUserService;

        [ObservableProperty]
        private ObservableCollection<WorkshopDto> _workshops = new();

        [ObservableProperty]
        private WorkshopDto? _selectedWorkshop;

        [ObservableProperty]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "يجب إدخال اسم الورشة")]
        private string _newWorkshopName = string.Empty;

        [ObservableProperty]
        private string _newWorkshopPhone = string.Empty;

        [ObservableProperty]
        [System.ComponentModel.DataAnnotations.Range(0.01, double.MaxValue, ErrorMessage = "يجب إدخال مبلغ أكبر من صفر")]
        private decimal _paymentAmount;

        /// <summary>
        /// Gates the add and pay commands on the current user's admin flag.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        public WorkshopsViewModel(IMediator mediator, ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _currentUserService = currentUserService;
            // Loading starts as soon as the view model is built; the async command runs without
            // being awaited, so the constructor may return before the list is filled.
            LoadWorkshopsCommand.Execute(null);
        }

        [RelayCommand]
        private async Task LoadWorkshopsAsync()
        {
            var workshops = await _mediator.Send(new GetWorkshopsQuery());
            // Clearing and re-adding keeps the same collection instance, so bindings to Workshops
            // stay attached.
            Workshops.Clear();
            foreach (var w in workshops)
            {
                Workshops.Add(w);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task AddWorkshopAsync()
        {
            // Records the Required error for the view's validation display; the explicit check
            // below is what actually stops a blank or whitespace-only name.
            ValidateProperty(NewWorkshopName, nameof(NewWorkshopName));
            if (string.IsNullOrWhiteSpace(NewWorkshopName))
            {
                MessageBox.Show("يرجى إدخال اسم الورشة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var command = new CreateWorkshopCommand(NewWorkshopName, NewWorkshopPhone);
                await _mediator.Send(command);
                
                MessageBox.Show("تم إضافة الورشة بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                NewWorkshopName = string.Empty;
                NewWorkshopPhone = string.Empty;
                // The fields are emptied first and the errors cleared afterwards, so the reset
                // leaves no Required error showing.
                ClearErrors();
                await LoadWorkshopsAsync();
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task PayDebtAsync()
        {
            if (SelectedWorkshop == null)
            {
                MessageBox.Show("يرجى تحديد الورشة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The Range rule flags values below 0.01 for display, while the check below is what
            // rejects zero and negative amounts.
            ValidateProperty(PaymentAmount, nameof(PaymentAmount));
            if (PaymentAmount <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ صحيح أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A payment larger than the current balance goes ahead only if the dialog returns Yes.
            if (PaymentAmount > SelectedWorkshop.AccountBalance)
            {
                if (MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.") != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // The payment method is always sent as Cash.
                var command = new PayWorkshopDebtCommand(SelectedWorkshop.Id, PaymentAmount, "Cash");
                await _mediator.Send(command);

                MessageBox.Show("تم تسديد المبلغ بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                PaymentAmount = 0;
                ClearErrors();
                await LoadWorkshopsAsync();
                
                // Re-select updated
                if (SelectedWorkshop != null)
                {
                    // The reload replaced every item, so the selection is swapped for the fresh
                    // item with the same Id to show its updated balance; it becomes null if that
                    // workshop is gone.
                    SelectedWorkshop = Workshops.FirstOrDefault(w => w.Id == SelectedWorkshop.Id);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
