/*
 * Backs a chart-of-accounts screen. Each operation builds a request object and sends it through
 * the mediator. The account list is always replaced with a fresh query result, never edited in
 * place. Loads run from the constructor, when the hidden-accounts toggle changes, and after a
 * visibility toggle or a sub-account creation. Add, update and visibility commands are gated on
 * the current user's admin flag, and each handler catches any exception and shows a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Wpf.ViewModels;

public partial class ChartOfAccountsViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly ICurrentUserService _currentUserService;

    [ObservableProperty]
    private ObservableCollection<ChartOfAccountDto> _accounts = new();

    [ObservableProperty]
    private ChartOfAccountDto? _selectedAccount;
    
    [ObservableProperty]
    private string _newAccountCode = string.Empty;

    [ObservableProperty]
    private string _newAccountName = string.Empty;
    
    [ObservableProperty]
    private AccountType _newAccountType = AccountType.Asset;

    public Array AccountTypes => Enum.GetValues(typeof(AccountType));

    [ObservableProperty]
    private bool _showHiddenAccounts;

    partial void OnShowHiddenAccountsChanged(bool value)
    {
        // The task is discarded, but LoadAccountsAsync catches its own exceptions, so a failure
        // shows as a message box and not as an unobserved task.
        _ = LoadAccountsAsync();
    }

    [RelayCommand]
    public async Task LoadAccountsAsync()
    {
        try 
        {
            var query = new GetChartOfAccountsQuery 
            { 
                IncludeBalances = true,
                ShowHidden = ShowHiddenAccounts
            };
            var result = await _mediator.Send(query);
            // Assigning a new collection raises the Accounts change notification, so bound views
            // rebind to the fresh list.
            Accounts = new ObservableCollection<ChartOfAccountDto>(result);
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// This is the shared CanExecute check for the three admin commands.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task ToggleAccountVisibility(ChartOfAccountDto account)
    {
        try
        {
            var command = new UpdateAccountCommand
            {
                Id = account.Id,
                AccountName = account.AccountName,
                AccountType = account.AccountType,
                ToggleHidden = !account.IsHidden
            };
            await _mediator.Send(command);
            // Reloading picks up the new IsHidden value and refilters the list for
            // ShowHiddenAccounts.
            await LoadAccountsAsync();
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task AddSubAccountAsync()
    {
        if (SelectedAccount == null)
        {
             MessageBox.Show("الرجاء تحديد حساب رئيسي أولاً.");
             return;
        }

        // The type needs no check because it always holds a value, defaulting to Asset.
        if (string.IsNullOrWhiteSpace(NewAccountCode) || string.IsNullOrWhiteSpace(NewAccountName))
        {
            MessageBox.Show("الرجاء إدخال رقم الحساب واسمه.");
            return;
        }

        try
        {
            var command = new CreateAccountCommand
            {
                AccountCode = NewAccountCode,
                AccountName = NewAccountName,
                AccountType = NewAccountType,
                ParentAccountId = SelectedAccount.Id
            };

            await _mediator.Send(command);
            
            // Clear inputs
            NewAccountCode = string.Empty;
            NewAccountName = string.Empty;
            
            // Reload
            await LoadAccountsAsync();
            MessageBox.Show("تمت الإضافة بنجاح.");
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task UpdateAccountAsync()
    {
        // With no selection the command returns silently and shows no message.
        if (SelectedAccount == null) return;

        try
        {
            var command = new UpdateAccountCommand
            {
                Id = SelectedAccount.Id,
                AccountName = SelectedAccount.AccountName,
                AccountType = SelectedAccount.AccountType
            };
            var result = await _mediator.Send(command);
            // A false result means the handler did not apply the update. It gets its own message,
            // separate from the exception path, and the list is not reloaded.
            if(result)
            {
                MessageBox.Show("تم التحديث بنجاح.");
            }
            else
            {
                 MessageBox.Show("فشل التحديث.");
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    public ChartOfAccountsViewModel(IMediator mediator, ICurrentUserService currentUserService)
    {
        // Both fields are set before the initial load starts, because LoadAccountsAsync needs the
        // mediator.
        _mediator = mediator;
        _currentUserService = currentUserService;
        
        // Auto-load on start
        LoadAccountsCommand.Execute(null);
    }
}
