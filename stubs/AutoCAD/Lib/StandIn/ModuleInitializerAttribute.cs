// Part of the CAD host stand-in: the attribute of module initializers (C# 9), which Mono's class
// library lacks; the compiler only needs the type by name. The stand-in uses it to register the
// default objects of a new drawing (DefaultObjects.Builders) when the library loads.
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
