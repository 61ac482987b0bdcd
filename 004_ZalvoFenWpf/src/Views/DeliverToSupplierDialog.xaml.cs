/*
 * Lets the user pick a supplier and hand one gold item over to it through MediatR. The constructor
 * shows the item's name, barcode, weight to three decimals and karat, then starts loading
 * suppliers without awaiting. Confirm_Click sends a DeliverItemToSupplierCommand with the chosen
 * supplier's Id and the item's barcode, and closes with DialogResult true only when the command
 * returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Suppliers;
using MediatR;

namespace ZalvoFen.Wpf.Views
{
    public partial class DeliverToSupplierDialog : Window
    {
        private readonly GoldItem _item;
        private readonly IMediator _mediator;

        public DeliverToSupplierDialog(GoldItem item, IMediator mediator)
        {
            InitializeComponent();
            _item = item;
            _mediator = mediator;

            ItemNameText.Text = item.ProductName;
            ItemDetailsText.Text = $"الباركود: {item.Barcode} | الوزن: {item.NetWeight:N3} غرام | عيار: {item.Karat}";

            LoadSuppliers();
        }

        /// <summary>
        /// This async void method starts from the constructor, so the combo box stays empty until
        /// the query finishes. Failures are shown in a message box because they cannot reach the
        /// constructor.
        /// </summary>
        private async void LoadSuppliers()
        {
            try
            {
                var suppliers = await _mediator.Send(new GetAllSuppliersQuery(null));
                SupplierComboBox.ItemsSource = suppliers.OrderBy(s => s.Name).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (SupplierComboBox.SelectedItem is SupplierDto selectedSupplier)
            {
                try
                {
                    var command = new DeliverItemToSupplierCommand(selectedSupplier.Id, _item.Barcode);
                    var success = await _mediator.Send(command);

                    // A false result shows no message and leaves the dialog open for another try.
                    if (success)
                    {
                        MessageBox.Show("تم تسليم القطعة وتسجيلها على ذمة المورد/الشريك بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("يرجى اختيار مورد أو شريك.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
