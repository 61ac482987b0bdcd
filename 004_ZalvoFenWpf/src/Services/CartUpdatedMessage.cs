/*
 * Declares an empty class with no members; any meaning comes from its type.
 */
namespace ZalvoFen.Wpf.Services;

public class CartUpdatedMessage
{
}
