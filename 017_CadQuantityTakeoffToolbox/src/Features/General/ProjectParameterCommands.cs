/*
 * Holds one static entry point that passes straight to ProjectParameterManager.EditSettings from
 * the Rebar feature. It keeps no state and takes no input.
 */
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using CadQuantityTakeoffToolbox.Features.Rebar;
using CadQuantityTakeoffToolbox.Features.Rebar.UI;

namespace CadQuantityTakeoffToolbox.Features.General
{
    static class ProjectParameterCommands
    {
        public static void QuantityParams()
        {
            ProjectParameterManager.EditSettings();
        }
    }
}
