/*
 * Declares an empty public class in the infrastructure namespace, with no members.
 */
namespace ZalvoFen.Infrastructure;

public class Class1
{
}
