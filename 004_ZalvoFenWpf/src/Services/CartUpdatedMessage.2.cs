/*
 * Marker type with no members; only its type carries meaning.
 */
namespace ZalvoFen.Wpf.Services
{
    public class CartUpdatedMessage { }
}
