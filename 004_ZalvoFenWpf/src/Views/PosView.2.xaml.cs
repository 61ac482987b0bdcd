using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class PosView : UserControl
{
    /// <summary>
    /// The view model currently subscribed for focus requests, kept so its handler can be detached
    /// later.
    /// </summary>
    private PosViewModel? _focusSource;

    // Keyboard/scanner-first: returning focus to the barcode box needs real focus management,
    // so this code-behind handles it.

    public PosView()
    {
        InitializeComponent();
        Loaded += PosView_Loaded;
        Unloaded += PosView_Unloaded;
        DataContextChanged += PosView_DataContextChanged;
        PreviewKeyDown += PosView_PreviewKeyDown;
    }

    // Function-key shortcuts fire before the focused TextBox commits its text,
    // so the pending value is pushed to the ViewModel first.

    private void PosView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only F1 to F12 force the update; other keys leave the binding's normal update timing
        // alone.
        if (e.Key >= Key.F1 && e.Key <= Key.F12)
        {
            if (Keyboard.FocusedElement is TextBox tb)
            {
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }
    }

    private void PosView_Loaded(object sender, RoutedEventArgs e)
    {
        AttachFocusSource(DataContext as PosViewModel);
        FocusBarcodeBox();
    }

    private void PosView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before Loaded, the subscription is made by the Loaded handler, so only later DataContext
        // changes need to rewire it.
        if (IsLoaded)
        {
            AttachFocusSource(e.NewValue as PosViewModel);
        }
    }

    private void AttachFocusSource(PosViewModel? viewModel)
    {
        // Unsubscribing from the old view model first stops it from moving focus after it has been
        // replaced.
        if (_focusSource is not null)
        {
            _focusSource.BarcodeFocusRequested -= FocusBarcodeBox;
        }

        _focusSource = viewModel;
        if (_focusSource is not null)
        {
            _focusSource.BarcodeFocusRequested += FocusBarcodeBox;
        }
    }

    private void FocusBarcodeBox()
    {
        // Deferred so focus lands after the pending UI refresh.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            // Skipped when the box is hidden, because a hidden element cannot take keyboard focus.
            if (BarcodeBox is null || !BarcodeBox.IsVisible)
            {
                return;
            }

            BarcodeBox.Focus();
            Keyboard.Focus(BarcodeBox);
            // Selecting all lets the next scan overwrite the previous barcode rather than append
            // to it.
            BarcodeBox.SelectAll();
        }));
    }

    private void PosView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Detached first so the cart clear below cannot trigger a focus request on an unloaded
        // view.
        AttachFocusSource(null);

        // A lingering cart must not survive navigation away.
        if (DataContext is PosViewModel viewModel && viewModel.ClearCartCommand.CanExecute(null))
        {
            viewModel.ClearCartCommand.Execute(null);
        }
    }
}
