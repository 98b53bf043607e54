// Stand-in for the CAD host's subentity addressing (SubentityId, SubentityType, FullSubentityPath):
// a face, edge or vertex of an entity by its kind and index; index 0 with type Null is the whole entity.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SubentityType { Null = 0, Face = 1, Edge = 2, Vertex = 3, Mline = 4, Class = 5 }

    public partial struct SubentityId : IEquatable<SubentityId>
    {
        public SubentityId(SubentityType type, IntPtr index) { Type = type; IndexPtr = index; }
        public SubentityId(SubentityType type, long index) : this(type, new IntPtr(index)) { }
        public SubentityType Type { get; }
        public IntPtr IndexPtr { get; }
        public static SubentityId Null => new SubentityId(SubentityType.Null, IntPtr.Zero);
        public bool Equals(SubentityId o) => Type == o.Type && IndexPtr == o.IndexPtr;
        public override bool Equals(object o) => o is SubentityId s && Equals(s);
        public override int GetHashCode() => ((int)Type * 397) ^ IndexPtr.GetHashCode();
        public static bool operator ==(SubentityId a, SubentityId b) => a.Equals(b);
        public static bool operator !=(SubentityId a, SubentityId b) => !a.Equals(b);
        public override string ToString() => Type + ":" + IndexPtr;
    }

    public partial class FullSubentityPath
    {
        private readonly ObjectId[] _ids;
        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentId) { _ids = objectIds ?? new ObjectId[0]; SubentId = subentId; }
        public SubentityId SubentId { get; }
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }
}
