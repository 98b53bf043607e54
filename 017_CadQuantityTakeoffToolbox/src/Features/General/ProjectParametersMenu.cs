/*
 * Registers the BIMCSGL command, which does nothing but call
 * ProjectParameterCommands.QuantityParams.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class ProjectParametersMenu
{
    [CadCommand("BIMCSGL")]
    public static void Run()
    {
        ProjectParameterCommands.QuantityParams();
    }
}
