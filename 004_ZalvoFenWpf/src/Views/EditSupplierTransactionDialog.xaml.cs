/*
 * Edits an existing supplier payment or receipt that is stored as a journal entry. The constructor
 * fills the form from one general-ledger line: the direction comes from whichever side holds a
 * debit, each amount is the larger of its debit and credit, and the karat is selected from the
 * line. Save_Click parses the inputs and maps the chosen karat to a purity. For gold paid to the
 * supplier, it first checks stock through MediatR queries, using either the scrap vault balances
 * or the unconverted purchases. It then sends EditSupplierPaymentCommand for the stored journal
 * entry id and closes with a true result, or shows the error and stays open.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.ScrapVault;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using MediatR;

namespace ZalvoFen.Wpf.Views;

public partial class EditSupplierTransactionDialog : Window
{
    private readonly ZalvoFen.Application.Features.Suppliers.SupplierDto _supplier;
    private readonly IMediator _mediator;
    /// <summary>
    /// Taken from the edited ledger line; the edit command targets this journal entry, not the line
    /// itself.
    /// </summary>
    private readonly Guid _journalEntryId;

    public EditSupplierTransactionDialog(ZalvoFen.Application.Features.Suppliers.SupplierDto supplier, IMediator mediator, GeneralLedgerLineDto ledgerLine)
    {
        InitializeComponent();
        _supplier = supplier;
        _mediator = mediator;
        _journalEntryId = ledgerLine.JournalEntryId;
        
        SupplierNameText.Text = $"المورد: {supplier.Name}";

        // استخرج بيانات السطر الحالي وعرضها
        // A payment to the supplier is a debit on his payable account, a receipt a credit.
        if (ledgerLine.DebitIQD > 0 || ledgerLine.DebitUSD > 0 || ledgerLine.DebitGold > 0)
        {
            TransactionTypeComboBox.SelectedIndex = 1; // مدفوع للمورد
        }
        else
        {
            TransactionTypeComboBox.SelectedIndex = 0; // مقبوض من المورد
        }

        // Only one side of a line is expected to be non-zero, so the larger value recovers the
        // amount; for example, debit 0 and credit 500 gives 500. The "0.###" format keeps up to
        // three decimals and drops trailing zeros.
        IqdAmountBox.Text = Math.Max(ledgerLine.DebitIQD, ledgerLine.CreditIQD).ToString("0.###");
        UsdAmountBox.Text = Math.Max(ledgerLine.DebitUSD, ledgerLine.CreditUSD).ToString("0.###");
        // The gold box shows the entered debit and credit weights, while the direction test above
        // uses DebitGold.
        GoldAmountBox.Text = Math.Max(ledgerLine.EnteredDebitGold, ledgerLine.EnteredCreditGold).ToString("0.###");
        NotesBox.Text = ledgerLine.Description;

        // تحديد العيار
        if (ledgerLine.Karat == 24) GoldKaratComboBox.SelectedIndex = 0;
        else if (ledgerLine.Karat == 21) GoldKaratComboBox.SelectedIndex = 1;
        else if (ledgerLine.Karat == 18) GoldKaratComboBox.SelectedIndex = 2;
    }

    private void TransactionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run while the XAML is still loading, before these named controls are
        // set, so it returns early then.
        if (GoldTypeLabel == null || GoldTypeComboBox == null) return;

        var selectedType = ((ComboBoxItem)TransactionTypeComboBox.SelectedItem).Tag.ToString();
        if (selectedType == "Receipt") // Receiving from supplier
        {
            GoldTypeLabel.Visibility = Visibility.Collapsed;
            GoldTypeComboBox.Visibility = Visibility.Collapsed;
        }
        else // Paying supplier
        {
            GoldTypeLabel.Visibility = Visibility.Visible;
            GoldTypeComboBox.Visibility = Visibility.Visible;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // A text that fails to parse leaves its amount at 0, so it counts as empty in the check
        // below.
        decimal.TryParse(IqdAmountBox.Text, out decimal iqd);
        decimal.TryParse(UsdAmountBox.Text, out decimal usd);
        decimal.TryParse(GoldAmountBox.Text, out decimal gold);

        if (iqd == 0 && usd == 0 && gold == 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ للعملية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedType = ((ComboBoxItem)TransactionTypeComboBox.SelectedItem).Tag.ToString();
        bool isReceiving = selectedType == "Receipt";

        // Receipts never show the gold type, so they keep this scrap default.
        bool isScrapGold = true; // default
        if (!isReceiving && GoldTypeComboBox.Visibility == Visibility.Visible)
        {
            var goldType = ((ComboBoxItem)GoldTypeComboBox.SelectedItem).Tag.ToString();
            isScrapGold = goldType == "Scrap";
        }

        // The karat starts at 21 with purity 875; only the tags "24" and "18" change it, to 1000
        // and 750.
        int karat = 21;
        decimal purity = 875m;

        var selectedKarat = ((ComboBoxItem)GoldKaratComboBox.SelectedItem).Tag.ToString();
        if (selectedKarat == "24") { karat = 24; purity = 1000m; }
        else if (selectedKarat == "18") { karat = 18; purity = 750m; }

        // Stock is checked only when gold leaves the business, that is, a payment with a gold
        // weight.
        if (!isReceiving && gold > 0)
        {
            try 
            {
                if (isScrapGold)
                {
                    // The scrap vault's rows of this karat and purity, as the payment handler checks them.
                    var balances = await _mediator.Send(new GetScrapVaultBalancesQuery());
                    decimal availableOriginal = balances.Where(b => b.Karat == karat && b.Purity == purity).Sum(b => b.TotalWeight);
                    if (availableOriginal < gold)
                    {
                        MessageBox.Show($"الذهب الكسر في الخزنة غير كافٍ. المتوفر: {availableOriginal:N3} غرام عيار {karat}.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    var unconverted = await _mediator.Send(new GetUnconvertedPurchasesQuery());
                    decimal totalUnconverted24k = unconverted.Sum(x => ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(x.RemainingWeight, ZalvoFen.Domain.Common.GoldHelper.ResolvePurity(x.Karat, x.Purity)));
                    // The entered weight is scaled by purity/1000. For example, 10 g at karat 21
                    // needs 10 × 875 / 1000 = 8.75 g, which is compared with the summed remaining
                    // weights of the unconverted purchases.
                    decimal needed24k = karat == 24 ? gold : (gold * purity / 1000m);
                    if (totalUnconverted24k < needed24k)
                    {
                        // The shortfall message converts back to the selected karat: 8.75 × 1000 /
                        // 875 = 10 g at karat 21.
                        decimal availableOriginal = karat == 24 ? totalUnconverted24k : (totalUnconverted24k * 1000m / purity);
                        MessageBox.Show($"لا يوجد لديك ذهب أصول غير مسجل بباركود يكفي لهذه العملية. المتوفر: {availableOriginal:N3} غرام عيار {karat}.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch { }
        }

        try
        {
            var command = new EditSupplierPaymentCommand(
                _journalEntryId,
                _supplier.Id,
                iqd, usd, gold,
                NotesBox.Text,
                isReceiving,
                karat,
                purity,
                isScrapGold,
                0m);

            await _mediator.Send(command);
            
            MessageBox.Show("تمت العملية بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            // A true result closes the dialog and tells the ledger to reload.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, null), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closing without setting DialogResult leaves it unset, so the caller does not reload.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
