/*
 * Registers the ZBBZ command, which does nothing itself but hand control to
 * CoordinateLabelCommand.Run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class CoordinateLabelMenu
    {
        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("ZBBZ")]
        public static void Run()
        {
            CoordinateLabelCommand.Run();
        }
    }
}
