/*
 * Declares an empty public class in the domain namespace, with no members.
 */
namespace ZalvoFen.Domain
{
    public class Class1
    {
    }
}
