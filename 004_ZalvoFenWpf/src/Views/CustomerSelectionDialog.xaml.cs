/*
 * Declares a selection window that only loads its markup, plus a row type that pairs a
 * CustomerLedger with three balances.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Views
{
    public partial class CustomerSelectionDialog : Window
    {
        public CustomerSelectionDialog()
        {
            InitializeComponent();
        }
    }

    public class CustomerWithBalanceDto
    {
        /// <summary>
        /// Must be set before CustomerName, PhoneNumber or Notes is read, because those forward to
        /// it without a null check.
        /// </summary>
        public CustomerLedger Customer { get; set; } = null!;
        public string CustomerName => Customer.CustomerName;
        public string? PhoneNumber => Customer.PhoneNumber;
        public string? Notes => Customer.Notes;
        
        public decimal CurrentBalanceIQD { get; set; }
        public decimal CurrentBalanceUSD { get; set; }
        public decimal CurrentBalanceGold { get; set; }
    }
}
