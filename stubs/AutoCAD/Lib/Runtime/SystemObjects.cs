// Stand-in for the CAD host's run-time class registry (Autodesk.AutoCAD.Runtime.SystemObjects): the
// class dictionary answers a class name ("AcDbLine") with the RXClass of the stand-in type of that name.
using System;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    public static partial class SystemObjects
    {
        public static Dictionary ClassDictionary { get; } = new Dictionary();
    }

    /// <summary>The host's name-keyed dictionary of run-time objects.</summary>
    public partial class Dictionary : RXObject
    {
        /// <summary>The RXClass named <paramref name="name"/>, or null when the stand-in has no such class.</summary>
        public object At(string name)
        {
            var type = typeof(RXObject).Assembly.GetTypes()
                .FirstOrDefault(t => typeof(RXObject).IsAssignableFrom(t) && RXClass.GetClass(t).Name == name);
            return type == null ? null : RXClass.GetClass(type);
        }
    }
}
