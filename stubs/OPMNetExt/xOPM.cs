// Stand-in for the OPM bridge's entry (Autodesk.AutoCAD.Windows.OPM.xOPM in OPMNetExt.dll): the
// Properties palette's property manager of an object class, kept by the CAD stand-in.
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.Windows.OPM
{
    public static class xOPM
    {
        public static IPropertyManager2 xGET_OPMPROPERTY_MANAGER(RXClass pAcRxClass) => PropertiesPalette.ManagerOf(pAcRxClass);
    }
}
