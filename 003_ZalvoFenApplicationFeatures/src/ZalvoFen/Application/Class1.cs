/*
 * Declares an empty public class with no members or behaviour.
 */
namespace ZalvoFen.Application;
public class Class1
{
}
