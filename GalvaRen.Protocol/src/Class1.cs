/*
 * Declares an empty public class with no members or behavior.
 */
namespace GalvaRen.Protocol;

public class Class1
{
}
