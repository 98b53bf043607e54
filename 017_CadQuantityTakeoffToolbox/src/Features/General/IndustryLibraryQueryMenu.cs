/*
 * Registers the QDJC command, which runs IndustryLibraryQueryCommand only when
 * GeneralLicense.RequireLogin returns true for this feature; otherwise it returns without doing
 * anything.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Commercial;
using System.Data.Common;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class IndustryLibraryQueryMenu
    {
        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("QDJC")]
        public static void Run()
        {
            if (!GeneralLicense.RequireLogin("清单检索"))
            {
                return;
            }

            IndustryLibraryQueryCommand.Run();
        }
    }
}
