// Stand-in for the interfaces of the CAD host's OPM bridge (OPMNetExt, namespace
// Autodesk.AutoCAD.Windows.OPM): a dynamic property shown on the Properties palette, its category
// map, the dispatch interface, and the per-class property manager. The bridge assembly itself
// (OPMNetExt.dll, with xOPM) is not part of the stand-in.
using System;

namespace Autodesk.AutoCAD.Windows.OPM
{
    public interface IDynamicProperty
    {
        void GetGUID(out Guid propGUID);
        void GetDisplayName(out string name);
        void IsPropertyEnabled(IntPtr objectID, out int bEnabled);
        void IsPropertyReadOnly(out int bReadonly);
        void GetDescription(out string description);
        void GetCurrentValueName(out string name);
        void GetCurrentValueType(out ushort varType);
        void GetCurrentValueData(IntPtr objectID, ref object pVarData);
        void SetCurrentValueData(IntPtr objectID, object varData);
        void Connect(object pSink);
        void Disconnect();
    }

    public interface ICategorizeProperties
    {
        int MapPropertyToCategory(int dispid, out int ppropcat);
        int GetCategoryName(int propcat, int lcid, out string pbstrName);
    }

    public interface IDispatch
    {
        int GetTypeInfoCount(out uint pctinfo);
        int GetTypeInfo(uint iTInfo, uint lcid, out IntPtr ppTInfo);
        int GetIDsOfNames(ref Guid riid, IntPtr rgszNames, uint cNames, uint lcid, IntPtr[] rgDispId);
        int Invoke(uint dispIdMember, ref Guid riid, uint lcid, ushort wFlags, IntPtr pDispParams, IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr);
    }

    public interface IPropertyManager2
    {
        void AddProperty(object pProp);
        void RemoveProperty(object pProp);
    }
}
