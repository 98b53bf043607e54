// Stand-in for the CAD host's command line (Autodesk.AutoCAD.EditorInput.Editor): prompts read
// the user's typed answers from the stand-in session's input (syntax in stubs/AutoCAD/README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Imitates the host command line. Every prompt reads a typed answer through CadSession and
    /// parses it as a point (x,y[,z], with @ meaning relative to the last point), a number, a
    /// keyword, an entity handle or a selection phrase. Most prompts repeat with a message until
    /// the answer fits or input is cancelled. Selections resolve handles and boxes against the
    /// current space. The last point, the previous selection and the implied selection are kept in
    /// fields of this Editor.
    /// </summary>
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);
    public partial class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(Point3d p) { Context = new InputPointContext(p); }
        public InputPointContext Context { get; }
        /// <summary>
        /// Writes the text on a new line of the session's message output, unlike the host, which
        /// shows it as a tooltip at the cursor.
        /// </summary>
        public void AppendToolTipText(string text) => CadSession.WriteMessage("\n" + text);
    }
    public partial class InputPointContext
    {
        internal InputPointContext(Point3d p) { ComputedPoint = p; RawPoint = p; }
        public Point3d ComputedPoint { get; }
        public Point3d RawPoint { get; }
    }

    public partial class Editor
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly Document _doc;
        private List<ObjectId> _implied = new List<ObjectId>();
        private List<ObjectId> _previous = new List<ObjectId>();
        private Point3d _lastPoint;
        internal Editor(Document doc) { _doc = doc; }

        public Document Document => _doc;
        public bool IsQuiescent => !CadSession.Busy;
        /// <summary>
        /// Always false here, since this stub has no drag sequence.
        /// </summary>
        public bool IsDragging => false;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public event PointMonitorEventHandler PointMonitor;
        public event EventHandler EnteringQuiescentState;
        public event EventHandler LeavingQuiescentState;

        public void WriteMessage(string message) => CadSession.WriteMessage(message ?? "");
        public void WriteMessage(string format, params object[] args) => CadSession.WriteMessage(args == null || args.Length == 0 ? format : string.Format(format, args));
        /// <summary>
        /// Regen, UpdateScreen and the two tiled-viewport updates do nothing in this stub, whereas
        /// the host redraws the display or syncs the viewport settings with the database.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void UpdateTiledViewportsInDatabase() { }
        /// <summary>
        /// Temporary vectors are not drawn in this stub, unlike the host, which shows them on
        /// screen until the next regen.
        /// </summary>
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) { }
        public void DrawVectors(ResultBuffer rb, Matrix3d transform) { }
        private ViewTableRecord _view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Height = 1000, Width = 1000 };
        /// <summary>A copy of the current view; SetCurrentView makes a view's centre, size, direction and UCS current.</summary>
        public ViewTableRecord GetCurrentView() => CopyView(_view);
        public void SetCurrentView(ViewTableRecord value) { if (value != null) _view = CopyView(value); }
        private static ViewTableRecord CopyView(ViewTableRecord v)
        {
            var c = new ViewTableRecord { CenterPoint = v.CenterPoint, Height = v.Height, Width = v.Width, Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist,
                PerspectiveEnabled = v.PerspectiveEnabled, LensLength = v.LensLength, Elevation = v.Elevation, VisualStyleId = v.VisualStyleId };
            if (!v.UcsName.IsNull) c.SetUcs(v.UcsName);
            return c;
        }
        public void TurnForcedPickOn() { }
        public void TurnForcedPickOff() { }

        /// <summary>Runs a command with its answers, as if typed (used by plug-ins to call host commands).</summary>
        public void Command(params object[] parameters)
        {
            if (parameters == null || parameters.Length == 0) return;
            if (CadSession.PromptIdle) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: a command waits for input");
            var texts = parameters.Select(ToInput).ToList();
            CadSession.Input.PushFront(texts.Skip(1).ToList());
            CadSession.RunCommand(texts[0]);
        }
        /// <summary>
        /// The command runs to completion before an already-finished task is returned, whereas the
        /// host's awaitable can suspend while the command waits for input.
        /// </summary>
        public System.Threading.Tasks.Task CommandAsync(params object[] parameters) { Command(parameters); return System.Threading.Tasks.Task.FromResult(0); }
        private static string ToInput(object o)
        {
            switch (o)
            {
                case null: return "";
                case Point3d p: return p.X.ToString(Inv) + "," + p.Y.ToString(Inv) + "," + p.Z.ToString(Inv);
                case Point2d p2: return p2.X.ToString(Inv) + "," + p2.Y.ToString(Inv);
                case ObjectId id: return id.Handle.ToString();
                case IFormattable f: return f.ToString(null, Inv);
                default: return o.ToString();
            }
        }

        // ---------- answers ----------

        private string Ask(string message) => CadSession.ReadAnswer(message);

        private static bool TryPoint(string text, Point3d last, out Point3d p)
        {
            p = default;
            var t = text.Trim();
            bool rel = t.StartsWith("@");
            if (rel) t = t.Substring(1);
            var parts = t.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, Inv, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            if (rel) p = last + p.GetAsVector();
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var a = Ask(options.FullMessage);
                if (a == null) return new PromptPointResult(PromptStatus.Cancel, null, default);
                if (a.Trim().Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptPointResult(PromptStatus.Keyword, options.Keywords.Default, default);
                    if (options.AllowNone) return new PromptPointResult(PromptStatus.None, "", default);
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw.GlobalName, default);
                if (TryPoint(a, options.UseBasePoint ? options.BasePoint : _lastPoint, out var p))
                {
                    _lastPoint = p;
                    // PointMonitor fires only after a typed point is accepted, and the raw and
                    // computed points are the same. The host raises it as the cursor moves and
                    // applies object snaps to the computed point.
                    PointMonitor?.Invoke(this, new PointMonitorEventArgs(p));
                    return new PromptPointResult(PromptStatus.OK, a, p);
                }
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, a, default);
                WriteMessage("\n需要点或选项关键字。\n");
            }
        }
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(new PromptPointOptions(options.Message) { AllowNone = options.AllowNone });

        private PromptDoubleResult GetNumber(PromptDoubleOptions options, Point3d? basePoint)
        {
            while (true)
            {
                var msg = options.FullMessage;
                if (options.UseDefaultValue) msg = msg.TrimEnd(' ', ':') + " <" + options.DefaultValue.ToString(Inv) + ">: ";
                var a = Ask(msg);
                if (a == null) return new PromptDoubleResult(PromptStatus.Cancel, null, 0);
                if (a.Trim().Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                    if (options.Keywords.Default != null) return new PromptDoubleResult(PromptStatus.Keyword, options.Keywords.Default, 0);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0);
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName, 0);
                double v;
                if (basePoint.HasValue && TryPoint(a, basePoint.Value, out var p)) v = p.DistanceTo(basePoint.Value);
                else if (!double.TryParse(a.Trim(), NumberStyles.Float, Inv, out v))
                {
                    if (options.AllowArbitraryInput) return new PromptDoubleResult(PromptStatus.Keyword, a, 0);
                    WriteMessage("\n需要数值。\n"); continue;
                }
                if (!options.AllowZero && v == 0) { WriteMessage("\n值不能为零。\n"); continue; }
                if (!options.AllowNegative && v < 0) { WriteMessage("\n值不能为负。\n"); continue; }
                return new PromptDoubleResult(PromptStatus.OK, a, v);
            }
        }
        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => GetNumber(options, null);
        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => GetNumber(options, options.UseBasePoint ? options.BasePoint : (Point3d?)null);
        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            var r = GetNumber(options, null);
            // The typed number is taken as degrees and returned in radians, so 90 gives about
            // 1.5708. Two points, which the host accepts for an angle, fail to parse here and the
            // prompt repeats.
            return r.Status == PromptStatus.OK ? new PromptDoubleResult(PromptStatus.OK, r.StringResult, r.Value * Math.PI / 180) : r;
        }
        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var d = GetNumber(new PromptDoubleOptions(options.Message) { AllowNone = options.AllowNone, AllowZero = options.AllowZero, AllowNegative = options.AllowNegative, UseDefaultValue = options.UseDefaultValue, DefaultValue = options.DefaultValue, AppendKeywordsToMessage = options.AppendKeywordsToMessage }.WithKeywords(options.Keywords), null);
            // Decimal answers are rounded, so 2.6 gives 3, whereas the host rejects a non-integer
            // and asks again.
            return new PromptIntegerResult(d.Status, d.StringResult, (int)Math.Round(d.Value));
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var msg = options.Message + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : "") + ": ";
            var a = CadSession.ReadAnswer(msg, options.AllowSpaces);
            if (a == null) return new PromptResult(PromptStatus.Cancel, null);
            if (a.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            return new PromptResult(PromptStatus.OK, a);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var msg = options.FullMessage;
                if (options.Keywords.Default != null) msg = msg.TrimEnd(' ', ':') + " <" + options.Keywords.Default + ">: ";
                var a = Ask(msg);
                if (a == null) return new PromptResult(PromptStatus.Cancel, null);
                if (a.Trim().Length == 0)
                {
                    if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, a);
                WriteMessage("\n无效选项关键字。\n");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        /// <summary>Answer: a handle (hex), optionally "@x,y,z" for the picked point, or "last".</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var a = Ask(options.FullMessage);
                if (a == null) return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null, default);
                if (a.Trim().Length == 0)
                {
                    if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, default);
                    return new PromptEntityResult(PromptStatus.Error, "", ObjectId.Null, default);
                }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw.GlobalName, ObjectId.Null, default);
                var parts = a.Trim().Split('@');
                var ent = ResolveEntity(parts[0].Trim());
                if (ent == null) { WriteMessage("\n未找到对象。\n"); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(t => t.IsInstanceOfType(ent))) { WriteMessage(options.RejectMessage + "\n"); continue; }
                Point3d picked;
                if (parts.Length < 2 || !TryPoint(parts[1], _lastPoint, out picked))
                    picked = ent is Curve c ? c.StartPoint : ent.Bounds?.MinPoint ?? Point3d.Origin;
                return new PromptEntityResult(PromptStatus.OK, a, ent.ObjectId, picked);
            }
        }
        public PromptNestedEntityResult GetNestedEntity(string message) => GetNestedEntity(new PromptNestedEntityOptions(message));
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            var r = GetEntity(options);
            return new PromptNestedEntityResult(r.Status, r.StringResult, r.ObjectId, r.PickedPoint);
        }

        private Entity ResolveEntity(string text)
        {
            var db = _doc.Database;
            if (text.Equals("last", StringComparison.OrdinalIgnoreCase)) return ModelEntities().LastOrDefault();
            var o = db.ByHandle(text);
            return o is Entity e && !e.IsErased ? e : null;
        }

        private IEnumerable<Entity> ModelEntities() =>
            ((BlockTableRecord)_doc.Database.CurrentSpaceId.Target).Entities.Where(e => !e.IsErased);

        // ---------- selection ----------

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        /// <summary>
        /// Answer: "all", handles separated by spaces or commas, "layer=NAME", "w x1,y1 x2,y2"
        /// (window), "c x1,y1 x2,y2" (crossing), "p" (previous) or "l" (last).
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var msg = (string.IsNullOrEmpty(options.MessageForAdding) ? "选择对象" : options.MessageForAdding) + ": ";
            var a = Ask(msg);
            if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = ParseSelection(a.Trim());
            if (ids == null) return new PromptSelectionResult(PromptStatus.Error, null);
            ids = Filter(ids, filter).ToList();
            if (options.SingleOnly && ids.Count > 1) ids = ids.Take(1).ToList();
            if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
            _previous = ids;
            WriteMessage("找到 " + ids.Count + " 个\n");
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        private List<ObjectId> ParseSelection(string a)
        {
            if (a.Length == 0) return null;
            var lower = a.TrimStart('_').ToLowerInvariant();
            if (lower == "all") return ModelEntities().Select(e => e.ObjectId).ToList();
            if (lower == "p") return _previous.ToList();
            if (lower == "l") return ModelEntities().Reverse().Take(1).Select(e => e.ObjectId).ToList();
            if (lower.StartsWith("layer=")) { var layer = a.Substring(6); return ModelEntities().Where(e => string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)).Select(e => e.ObjectId).ToList(); }
            var m = Regex.Match(a, @"^([wc])\s+(\S+)\s+(\S+)$", RegexOptions.IgnoreCase);
            if (m.Success && TryPoint(m.Groups[2].Value, _lastPoint, out var p1) && TryPoint(m.Groups[3].Value, _lastPoint, out var p2))
                return InBox(p1, p2, m.Groups[1].Value.ToLowerInvariant() == "c").ToList();
            var list = new List<ObjectId>();
            foreach (var tok in a.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var e = ResolveEntity(tok);
                if (e != null && !list.Contains(e.ObjectId)) list.Add(e.ObjectId);
            }
            return list;
        }

        private IEnumerable<ObjectId> InBox(Point3d a, Point3d b, bool crossing)
        {
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            foreach (var e in ModelEntities())
            {
                var ext = e.Bounds; if (ext == null) continue;
                var mn = ext.Value.MinPoint; var mx = ext.Value.MaxPoint;
                bool inside = mn.X >= x0 && mx.X <= x1 && mn.Y >= y0 && mx.Y <= y1;
                bool touches = mn.X <= x1 && mx.X >= x0 && mn.Y <= y1 && mx.Y >= y0;
                // Only bounding boxes are tested, so a crossing selects an entity whose box meets
                // the window even where its geometry does not. The host tests the geometry itself.
                if (crossing ? touches : inside) yield return e.ObjectId;
            }
        }

        private IEnumerable<ObjectId> InPolygon(Point3dCollection polygon, bool crossing)
        {
            var poly = polygon.Cast<Point3d>().ToList();
            bool Inside(Point3d p)
            {
                bool c = false;
                for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                    if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
                return c;
            }
            foreach (var e in ModelEntities())
            {
                // Curves are tested by the points Sample(8) returns and other entities by their
                // two box corners. This is an approximation, where the host tests the actual
                // geometry against the polygon.
                var pts = e is Curve cv ? cv.Sample(8).ToList() : new List<Point3d>();
                if (pts.Count == 0) { var ext = e.Bounds; if (ext == null) continue; pts.Add(ext.Value.MinPoint); pts.Add(ext.Value.MaxPoint); }
                if (crossing ? pts.Any(Inside) : pts.All(Inside)) yield return e.ObjectId;
            }
        }

        private IEnumerable<ObjectId> Filter(IEnumerable<ObjectId> ids, SelectionFilter filter) =>
            filter == null ? ids : ids.Where(id => id.Target is Entity e && SelectionFilters.Matches(e, filter.Values));

        private PromptSelectionResult Result(IEnumerable<ObjectId> ids, SelectionFilter filter)
        {
            var list = Filter(ids, filter).ToList();
            return list.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(list));
        }
        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter) =>
            Result(_doc.Database.AllObjects().OfType<Entity>().Where(e => !e.IsErased && e.Owner.Target is BlockTableRecord b && b.IsLayout).Select(e => e.ObjectId), filter);
        public PromptSelectionResult SelectImplied() => Result(_implied.Where(i => !i.IsErased), null);
        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = (selectedObjects ?? Array.Empty<ObjectId>()).ToList();
        public void SetImpliedSelection(SelectionSet selectionSet) => _implied = selectionSet?.GetObjectIds().ToList() ?? new List<ObjectId>();
        public PromptSelectionResult SelectLast() => Result(ModelEntities().Reverse().Take(1).Select(e => e.ObjectId), null);
        public PromptSelectionResult SelectPrevious() => Result(_previous, null);
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2) => Result(InBox(pt1, pt2, false), null);
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => Result(InBox(pt1, pt2, false), filter);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => Result(InBox(pt1, pt2, true), null);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => Result(InBox(pt1, pt2, true), filter);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon) => Result(InPolygon(polygon, false), null);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter) => Result(InPolygon(polygon, false), filter);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => Result(InPolygon(polygon, true), null);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) => Result(InPolygon(polygon, true), filter);
        public PromptSelectionResult SelectFence(Point3dCollection fence) => SelectFence(fence, null);
        public PromptSelectionResult SelectFence(Point3dCollection fence, SelectionFilter filter)
        {
            // Only curves crossed by the fence polyline are found, so other entities are never
            // fence-selected here, unlike the host.
            var pl = new Polyline();
            foreach (Point3d p in fence) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
            var hits = ModelEntities().OfType<Curve>().Where(c => { var pts = new Point3dCollection(); pl.IntersectWith(c, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero); return pts.Count > 0; });
            return Result(hits.Select(c => c.ObjectId), filter);
        }
    }

    internal static partial class PromptExtensions
    {
        public static PromptDoubleOptions WithKeywords(this PromptDoubleOptions o, KeywordCollection k)
        {
            foreach (var kw in k) o.Keywords.Add(kw.GlobalName, kw.LocalName, kw.DisplayName);
            o.Keywords.Default = k.Default;
            return o;
        }
    }
}
