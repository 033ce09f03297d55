/*
 * Empty marker type that lets the compiler accept init-only setters.
 */
namespace System.Runtime.CompilerServices;

public class IsExternalInit
{
}
