// Stand-in for the CAD host's overrules (Autodesk.AutoCAD.DatabaseServices.Overrule and its grip
// and object kinds): a plain registry of overrules per runtime class, with the global switch. The
// stand-in draws nothing, so drawable overrules are only kept; grip overrules are asked for grips
// and grip moves by whoever edits an entity's grips.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Overrule : RXObject
    {
        private static readonly Dictionary<RXClass, List<Overrule>> Registry = new Dictionary<RXClass, List<Overrule>>();

        /// <summary>Whether overrules are consulted at all.</summary>
        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            if (targetClass == null || overrule == null) throw new Runtime.Exception(ErrorStatus.NullPtr);
            lock (Registry)
            {
                if (!Registry.TryGetValue(targetClass, out var list)) Registry[targetClass] = list = new List<Overrule>();
                if (list.Contains(overrule)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "eDuplicateKey: overrule already added");
                if (addAtLast) list.Add(overrule); else list.Insert(0, overrule);
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (Registry)
            {
                if (targetClass == null || !Registry.TryGetValue(targetClass, out var list) || !list.Remove(overrule))
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound: overrule not added");
            }
        }

        public static bool HasOverrule(RXObject subject, RXClass overruleClass)
        {
            lock (Registry) return For(subject).Any(o => overruleClass == null || overruleClass.ManagedType.IsInstanceOfType(o));
        }

        /// <summary>The overrules that apply to an object (registered on its class or a base class), when overruling is on.</summary>
        internal static List<Overrule> For(RXObject subject)
        {
            var result = new List<Overrule>();
            if (!Overruling || subject == null) return result;
            lock (Registry)
                foreach (var kv in Registry)
                    if (kv.Key.ManagedType.IsInstanceOfType(subject)) result.AddRange(kv.Value);
            return result;
        }
    }

    public enum GetGripPointsFlags { GripPointsOnly = 0, CheckIfOsnapAndNoGrips = 1, Flag3DGrips = 2 }
    public enum MoveGripPointsFlags { Osnapped = 1, Polar = 2, Otrack = 4, ZDir = 8, Keyboard = 16, DragModeState = 32, DeferUpdateExtents = 64 }

    public abstract partial class GripOverrule : Overrule
    {
        /// <summary>The entity's own grips (the stand-in's entities have none).</summary>
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) { }

        /// <summary>The entity's own reaction to a grip move (none in the stand-in).</summary>
        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) { }
    }

    /// <summary>A grip: a point that the user can drag.</summary>
    public partial class GripData : IDisposable
    {
        public enum DrawType { WcsDraw = 0, HoverDraw = 1, HotDraw = 2, DragImageDraw = 3 }

        public Point3d GripPoint { get; set; }
        public object AppData { get; set; }
        /// <summary>Draws the grip in a viewport; the default grip is drawn by the host.</summary>
        public virtual bool ViewportDraw(GraphicsInterface.ViewportDraw worldDraw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels) => false;
        public void Dispose() { }
    }

    public partial class GripDataCollection : System.Collections.ObjectModel.Collection<GripData>, IDisposable
    {
        public void Dispose() { }
    }
}
