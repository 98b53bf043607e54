/*
 * Registers ZBBZ as a CAD command that forwards straight to CoordinateLabelCommand.Run.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class CoordinateLabelMenu
    {
        [CadCommand("ZBBZ")]
        public static void Run()
        {
            // There is no login check here, unlike the QDJC entry.
            CoordinateLabelCommand.Run();
        }
    }
}
