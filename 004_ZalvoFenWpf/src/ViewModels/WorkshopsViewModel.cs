/*
 * Drives the workshops screen: it loads workshops through MediatR queries, adds new workshops and
 * records cash payments against a selected workshop's balance. Both write commands are gated by
 * the current user's admin flag and validate input through ObservableValidator attributes plus
 * explicit checks. They report outcomes in message boxes and then reload the list. Loading starts
 * in the constructor, so the collection fills asynchronously after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Workshops;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using System.ComponentModel.DataAnnotations;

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
        [Required(ErrorMessage = "يجب إدخال اسم الورشة")]
        private string _newWorkshopName = string.Empty;

        [ObservableProperty]
        private string _newWorkshopPhone = string.Empty;

        /// <summary>
        /// The upper bound is the largest decimal value, so in effect the rule only demands at
        /// least 0.01.
        /// </summary>
        [ObservableProperty]
        [Range(0.01, 7.922816251426434e+28, ErrorMessage = "يجب إدخال مبلغ أكبر من صفر")]
        private decimal _paymentAmount;

        public WorkshopsViewModel(IMediator mediator, ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _currentUserService = currentUserService;
            // This starts the async load without awaiting it, so Workshops may still be empty when
            // the constructor returns.
            LoadWorkshopsCommand.Execute(null);
        }

        /// <summary>
        /// The generated Add and PayDebt commands check this to decide whether they may run.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

        [RelayCommand]
        private async Task LoadWorkshopsAsync()
        {
            var workshops = await _mediator.Send(new GetWorkshopsQuery());
            // Clearing and refilling the same collection instance keeps the existing binding,
            // where replacing the property would not.
            Workshops.Clear();
            foreach (var w in workshops)
            {
                Workshops.Add(w);
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task AddWorkshopAsync()
        {
            // ValidateProperty records the error for the bound UI, but the explicit check below is
            // what actually stops an empty or whitespace-only name.
            ValidateProperty(NewWorkshopName, nameof(NewWorkshopName));
            if (string.IsNullOrWhiteSpace(NewWorkshopName))
            {
                MessageBox.Show("يرجى إدخال اسم الورشة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var cmd = new CreateWorkshopCommand(NewWorkshopName, NewWorkshopPhone);
                await _mediator.Send(cmd);
                MessageBox.Show("تم إضافة الورشة بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                NewWorkshopName = string.Empty;
                NewWorkshopPhone = string.Empty;
                // This removes errors left by the earlier ValidateProperty call once the fields
                // are reset.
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

            ValidateProperty(PaymentAmount, nameof(PaymentAmount));
            if (PaymentAmount <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ صحيح أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Paying more than the listed balance goes ahead only when the user answers Yes; any
            // other answer returns without sending a command.
            if (PaymentAmount > SelectedWorkshop.AccountBalance)
            {
                var result = MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.", "تنبيه", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            try
            {
                // The payment method is always sent as "Cash".
                var cmd = new PayWorkshopDebtCommand(SelectedWorkshop.Id, PaymentAmount, "Cash");
                await _mediator.Send(cmd);
                MessageBox.Show("تم تسديد المبلغ بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                PaymentAmount = 0;
                ClearErrors();
                await LoadWorkshopsAsync();

                // Refresh selection
                if (SelectedWorkshop != null)
                {
                    // Reloading replaces the DTOs, so the selection is looked up again by Id to
                    // show the new balance; it becomes null if that workshop is no longer listed.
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
