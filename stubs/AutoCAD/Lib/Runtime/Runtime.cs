// Stand-in for the CAD host's runtime types (Autodesk.AutoCAD.Runtime).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The plug-in's start class: the CAD application calls Initialize after loading it.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16,
        NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048,
        NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576,
        Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216,
        NoBlockEditor = 33554432, NoActionRecording = 67108864, ActionMacro = 134217728, NoInferConstraint = 1073741824,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 1, NotApplicable = 2, InvalidInput = 3, AmbiguousInput = 4, InvalidDxfCode = 5,
        KeyNotFound = 20, NullObjectId = 42, WasErased = 53, NotOpenForWrite = 62, DuplicateKey = 90,
        InvalidKey = 91, InvalidIndex = 92, NullPtr = 94, OutOfRange = 97, InvalidOwnerObject = 104,
        NoInputFiles = 112, FileNotFound = 150, InvalidDwgVersion = 160, GeneralModelingFailure = 281,
        NonPlanarEntity = 349, NotInDatabase = 1, RegappIdNotFound = 3003, InvalidLayer = 3011,
        DegenerateGeometry = 380, InvalidExtents = 311, CannotScaleNonUniformly = 3016, NoIntersections = 3030,
        UserBreak = 7400,
    }

    public partial class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus status) : base("e" + status) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public abstract partial class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        private static long _lastPointer;
        private readonly IntPtr _pointer = new IntPtr(System.Threading.Interlocked.Increment(ref _lastPointer));
        public bool IsDisposed { get; private set; }
        /// <summary>A value of its own for every wrapper, as the native object's address is.</summary>
        public IntPtr UnmanagedObject => _pointer;
        public bool AutoDelete { get; set; } = true;
        /// <summary>
        /// Dispose here calls DeleteUnmanagedObject whatever AutoDelete holds, and the base
        /// DeleteUnmanagedObject frees nothing. In AutoCAD, a wrapper with AutoDelete false leaves
        /// its native object alone.
        /// </summary>
        public void Dispose() { if (IsDisposed) return; IsDisposed = true; DeleteUnmanagedObject(); }
        protected virtual void DeleteUnmanagedObject() { }
    }

    public partial class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public virtual RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    /// <summary>Run-time class of a managed wrapper type; names follow the host's: "AcDb", the type's name
    /// without its "DB" prefix, and a 2d/3d suffix put in front (DBText → AcDbText, Solid3d → AcDb3dSolid).</summary>
    public partial class RXClass : RXObject
    {
        private static readonly System.Collections.Generic.Dictionary<Type, RXClass> Classes = new System.Collections.Generic.Dictionary<Type, RXClass>();
        private RXClass(Type type) { ManagedType = type; }
        public Type ManagedType { get; }
        public string Name => ManagedType == typeof(object) ? "AcRxObject" : "AcDb" + System.Text.RegularExpressions.Regex.Replace(ManagedType.Name, "^DB(?=[A-Z])|^(.+)([23]d)$", "$2$1");
        public string DxfName => StandIn.DxfNames.Of(ManagedType);
        /// <summary>
        /// The parent follows the .NET base type, so RXObject (AcDbRXObject here) has
        /// AcDbDisposableWrapper and then AcDbMarshalByRefObject above it before reaching object's
        /// AcRxObject, whose parent is null. AutoCAD's classes follow the native class tree, where
        /// RXObject itself is AcRxObject.
        /// </summary>
        public RXClass MyParent => ManagedType.BaseType == null ? null : GetClass(ManagedType.BaseType);
        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass(type);
                return c;
            }
        }
        public bool IsDerivedFrom(RXClass other) => other != null && other.ManagedType.IsAssignableFrom(ManagedType);
        public override string ToString() => Name;
    }
}
