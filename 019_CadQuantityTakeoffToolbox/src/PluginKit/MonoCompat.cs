/*
 * The few .NET 5+ members that the code calls and Mono's class library lacks, written as C# 14
 * extension members so that the calling lines stay as they are.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>Lets init accessors and records compile against Mono's mscorlib.</summary>
    public static class IsExternalInit { }
}
