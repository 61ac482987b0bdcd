/*
 * Carries an optional list of cart item view models between setter and reader.
 */
using System.Collections.Generic;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Services
{
    public class CartTransferService
    {
        public List<CartItemViewModel>? PendingTransfer { get; set; }
    }
}
