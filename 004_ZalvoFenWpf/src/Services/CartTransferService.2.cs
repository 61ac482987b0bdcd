/*
 * Shared holder for a cart item list awaiting transfer; null means none.
 */
using ZalvoFen.Wpf.ViewModels;
using System.Collections.Generic;

namespace ZalvoFen.Wpf.Services
{
    public class CartTransferService
    {
        public List<CartItemViewModel>? PendingTransfer { get; set; }
    }
}
