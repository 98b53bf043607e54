// Stand-in for the CAD host's prompts (Autodesk.AutoCAD.EditorInput): options and results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public partial class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool IsReadOnly => false;
    }

    public partial class KeywordCollection : IEnumerable<Keyword>, IEnumerable
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => _items.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public Keyword this[int i] => _items[i];
        public string Default { get; set; }
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? "" : "[" + string.Join("/", _items.Select(k => k.DisplayName)) + "]";
        /// <summary>The keyword the typed text names (global, local or display name, or a prefix of the local name).</summary>
        internal Keyword Match(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var t = text.Trim();
            return _items.FirstOrDefault(k => string.Equals(k.GlobalName, t, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(k.LocalName, t, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(k.DisplayName, t, StringComparison.OrdinalIgnoreCase));
        }
        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message ?? ""; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            var locals = globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var k in locals) Keywords.Add(k);
        }
        internal string FullMessage => Message + (AppendKeywordsToMessage && Keywords.Count > 0 && !Message.Contains("[") ? " " + Keywords.GetDisplayString(true) : "") + ": ";
    }

    public abstract partial class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
    }
    public abstract partial class PromptCornerOptionsBase : PromptEditorOptions
    {
        protected PromptCornerOptionsBase(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool LimitsChecked { get; set; }
    }
    public partial class PromptPointOptions : PromptCornerOptionsBase
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
    }
    public partial class PromptCornerOptions : PromptCornerOptionsBase
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }
    public abstract partial class PromptNumericalOptions : PromptEditorOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public partial class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public double DefaultValue { get; set; }
    }
    public partial class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool Only2d { get; set; }
    }
    public partial class PromptAngleOptions : PromptDoubleOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public partial class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public partial class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public partial class PromptKeywordOptions : PromptEditorOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public partial class PromptEntityOptions : PromptEditorOptions
    {
        internal readonly List<Type> Allowed = new List<Type>();
        internal string RejectMessage;
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        // as the host has it: the reject message must be set before a class is allowed
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (RejectMessage == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: SetRejectMessage must come before AddAllowedClass");
            Allowed.Add(type);
        }
        public void RemoveAllowedClass(Type type) => Allowed.Remove(type);
    }
    public partial class PromptNestedEntityOptions : PromptEntityOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool UseNonInteractivePickPoint { get; set; }
        public Point3d NonInteractivePickPoint { get; set; }
    }
    public partial class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base("") { }
        public string MessageForAdding { get; set; } = "选择对象";
        public string MessageForRemoval { get; set; } = "删除对象";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        public bool AllowSubSelections { get; set; }
        public bool ForceSubSelections { get; set; }
        public bool PrepareOptionalDetails { get; set; }
        public event SelectionTextInputEventHandler KeywordInput;
        public event SelectionTextInputEventHandler UnknownInput;
    }
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);
    public partial class SelectionTextInputEventArgs : EventArgs
    {
        public string Input { get; set; }
        public void AddObjects(ObjectId[] ids) { }
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, string text, Point3d value) : base(s, text) { Value = value; }
        public Point3d Value { get; }
    }
    public partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus s, string text, double value) : base(s, text) { Value = value; }
        public double Value { get; }
    }
    public partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus s, string text, int value) : base(s, text) { Value = value; }
        public int Value { get; }
    }
    public partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus s, string text, ObjectId id, Point3d picked) : base(s, text) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public partial class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus s, string text, ObjectId id, Point3d picked) : base(s, text, id, picked) { }
        public ObjectId[] GetContainers() => Array.Empty<ObjectId>();
        public Matrix3d Transform => Matrix3d.Identity;
    }
    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod => SelectionMethod.PickPoint;
        public SelectedSubObject[] GetSubentities() => Array.Empty<SelectedSubObject>();
    }
    public partial class SelectedSubObject { }
    public enum SelectionMethod { NonGraphical = 0, PickPoint = 1, Window = 2, Crossing = 3, Fence = 4, Unavailable = -1 }

    public partial class SelectionSet : IEnumerable<SelectedObject>, IEnumerable
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) { Values = value ?? Array.Empty<TypedValue>(); }
        internal TypedValue[] Values { get; }
        public TypedValue[] GetFilter() => Values;
    }
}
