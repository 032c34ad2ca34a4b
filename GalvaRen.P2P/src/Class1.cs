/*
 * Declares an empty public class with no members.
 */
namespace GalvaRen.P2P;

public class Class1
{
}
