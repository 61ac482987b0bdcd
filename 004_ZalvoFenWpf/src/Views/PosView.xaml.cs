using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalvoFen.Wpf.ViewModels;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Professional "تجربة موظف الكاشير" POS screen code-behind. All pricing,
/// barcode and checkout logic lives in the linked PosViewModel.
///
/// Barcode scanner UX guarantees:
/// • On Loaded the barcode box is focused so the cashier can scan immediately.
/// • The view model raises BarcodeFocusRequested to return focus to the scanner box.
/// • Typed (keyboard) edits are pushed to the view model before a function key is handled.
/// </summary>
public partial class PosView : UserControl
{
    // Kept so the subscription is released on Unloaded even if DataContext changed.
    private PosViewModel? _focusSource;

    public PosView()
    {
        InitializeComponent();

        Loaded += PosView_Loaded;
        Unloaded += PosView_Unloaded;
        // Keeps the focus subscription on the current view model when DataContext is replaced
        // while loaded.
        DataContextChanged += PosView_DataContextChanged;

        // Push pending qty/discount TextBox text to the source before pressing function keys.
        PreviewKeyDown += PosView_PreviewKeyDown;
    }

    private void PosView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F1–F12: force-commit any focused TextBox binding
        // so that a typed qty/discount is applied before the command fires.
        if (e.Key >= Key.F1 && e.Key <= Key.F12)
        {
            // Only the focused TextBox is committed; other bindings keep their own update timing.
            if (Keyboard.FocusedElement is WpfTextBox tb)
                tb.GetBindingExpression(WpfTextBox.TextProperty)?.UpdateSource();
        }
    }

    private void PosView_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribing here and unsubscribing on Unloaded means a reloaded view subscribes again.
        AttachFocusSource(DataContext as PosViewModel);
        FocusBarcodeBox();
    }

    private void PosView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Changes before Loaded are ignored; Loaded attaches whatever DataContext is current then.
        if (IsLoaded)
            AttachFocusSource(e.NewValue as PosViewModel);
    }

    private void AttachFocusSource(PosViewModel? viewModel)
    {
        // The old view model is unhooked first, so it neither keeps a reference to this view nor
        // keeps moving focus.
        if (_focusSource != null)
            _focusSource.BarcodeFocusRequested -= FocusBarcodeBox;

        _focusSource = viewModel;

        if (_focusSource != null)
            _focusSource.BarcodeFocusRequested += FocusBarcodeBox;
    }

    /// <summary>
    /// Focus and select the barcode box so continuous scanning always works.
    /// Uses Input priority so it lands after the current key event finishes.
    /// </summary>
    private void FocusBarcodeBox()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // The callback runs later, when the box may be hidden or the view gone, so it is
            // skipped then.
            if (BarcodeBox == null || !BarcodeBox.IsVisible)
                return;

            // Focus sets logical focus and Keyboard.Focus sets keyboard focus. SelectAll lets the
            // next scan overwrite the previous code.
            BarcodeBox.Focus();
            Keyboard.Focus(BarcodeBox);
            BarcodeBox.SelectAll();
        }));
    }

    private void PosView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detaching first leaves the view model holding no reference to this unloading view.
        AttachFocusSource(null);

        // Leaving the POS cashier desk must always start fresh: drop whatever
        // is in the cart.
        if (DataContext is PosViewModel viewModel &&
            viewModel.ClearCartCommand.CanExecute(null))
        {
            viewModel.ClearCartCommand.Execute(null);
        }
    }
}
