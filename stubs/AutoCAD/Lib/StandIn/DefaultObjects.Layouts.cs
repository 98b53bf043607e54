// Part of the CAD host stand-in: a new drawing gets its layouts ("Model", "Layout1") as the host's
// template drawing has them.
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class DefaultObjects
    {
        [ModuleInitializer]
        internal static void RegisterLayouts() => Builders.Add(Layout.AddDefaults);
    }
}
