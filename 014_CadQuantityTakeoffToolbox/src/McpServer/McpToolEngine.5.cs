/*
 * Runs a set of MCP tools inside AutoCAD: each public method reads its arguments from a
 * JsonElement and returns a serialized JSON object whose "ok" field reports the outcome. The
 * private helpers parse loosely shaped arguments, accepting numbers as JSON numbers or strings and
 * points as records, arrays or flat keys, and they throw only when a point list ends up empty.
 * CreateLayer works inside the caller's Transaction and gathers warnings instead of failing. The
 * preview helpers work out colour, pen width, dash pattern, box outlines and block contents, and
 * DrawBlockContent recurses through DrawEntity. The document tools share _lastSavePath, keyed by
 * each document's native pointer, so a path written by a save, save-as or quit is reused when
 * ResolveSaveTarget finds no real file name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DbCurve = Autodesk.AutoCAD.DatabaseServices.Curve;
using DbText = Autodesk.AutoCAD.DatabaseServices.DBText;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>MCP tools: each takes the tool's "arguments" and returns JSON text.
    /// Runs inside the loaded CAD 插件.</summary>
    public sealed partial class McpToolEngine
    {
        /// <summary>Project one axis-aligned range through the drawing's iso camera, into the four corner (u,v) positions — the extremes of u and v.</summary>
        private static void ProjectRange(bool iso, double x0, double y0, double x1, double y1, out double u0, out double v0, out double u1, out double v1)
        {
            // Seeding with the opposite extremes means the first corner sets all four bounds, so
            // after the loop u0 <= u1 and v0 <= v1 however the projection rotates or flips the
            // axes.
            u0 = v0 = double.MaxValue; u1 = v1 = double.MinValue;
            for (int i = 0; i < 4; i++) {
                double u, v;
                // Bit 0 of i picks x and bit 1 picks y, so i = 0, 1, 2, 3 visits (x0,y0), (x1,y0),
                // (x0,y1), (x1,y1); z is fixed at 0, so the range is taken on the ground plane.
                ProjectPt(iso, (i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, 0, out u, out v);
                if (u < u0) { u0 = u; }
                if (u > u1) { u1 = u; }
                if (v < v0) { v0 = v; }
                if (v > v1) { v1 = v; }
            }
        }

        /// <summary>Read a {minx|x0, miny|y0, maxx|x1, maxy|y1} box.</summary>
        private static bool TryGetBox(JsonElement el, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = x1 = y1 = 0;
            int n = 0;
            // Each TryNum resets its out value to 0 first, so an axis that is absent reads as 0
            // rather than as stale data.
            if (TryNum(el, "minx", "x0", out x0)) { n++; }
            if (TryNum(el, "miny", "y0", out y0)) { n++; }
            if (TryNum(el, "maxx", "x1", out x1)) { n++; }
            if (TryNum(el, "maxy", "y1", out y1)) { n++; }
            // All four axes are required: with only three present the method returns false,
            // although the out values still hold what was read. The order is not checked, so minx
            // may be larger than maxx.
            return n == 4;
        }

        /// <summary>A numeric arg that may arrive as a JSON number or a string (MCP clients often stringify numbers); either key name.</summary>
        private static bool TryNum(JsonElement el, string a, string b, out double value)
        {
            value = 0;
            JsonElement ev;
            // The first key wins. When "a" exists but holds something unusable, such as a bool,
            // the method returns false without trying "b". el must be a JSON object, because
            // TryGetProperty throws on any other kind.
            if (!el.TryGetProperty(a, out ev) && !el.TryGetProperty(b, out ev)) { return false; }
            if (ev.ValueKind == JsonValueKind.Number) { value = ev.GetDouble(); return true; }
            if (ev.ValueKind == JsonValueKind.String)
            {
                double d;
                // A string such as "12.5" parses to 12.5. A null, an unparsable string, an array
                // or an object returns false, and value stays 0.
                if (double.TryParse(ev.GetString(), out d)) { value = d; return true; }
            }
            return false;
        }

        /// <summary>LAYER_NEW/LAYER_SET worker: ensure the named layer exists and apply the requested properties to it, returning (created, warning)
        /// so the caller's receipt reports the REAL outcome. Transaction-neutral — uses the caller's Transaction; caller Commits.
        /// An existing layer is updated in place rather than silently reused with stale properties.
        /// Knobs: color (ACI int 0-255 or a name: red/yellow/green/cyan/blue/magenta/white), linetype (name, loaded on demand from acad.lin/acadiso.lin),
        /// lineweight (hundredths of mm, e.g. 50 = 0.50mm — ACAD enum values only), description. Each applied only when the key is present; omitted = left as-is / ACAD default.</summary>
        private static (bool Created, string Warning) CreateLayer(Transaction tr, Database db, JsonElement prm)
        {
            // The table is opened for write up front because a new record may be added. This needs
            // the caller's transaction to be open, and the caller still has to commit it.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            string name = GetS(prm, "name", "L");
            bool created = false;
            LayerTableRecord rec;
            // An existing layer is reopened for write so the requested properties overwrite it. A
            // new record is first added to the table and then registered with the transaction, so
            // the transaction's commit takes it in.
            if (lt.Has(name)) { rec = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite); }
            else { rec = new LayerTableRecord { Name = name }; lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true); created = true; }
            // Each requested property that cannot be applied adds one message here. The messages
            // are joined with "; " into the returned Warning, which is null when every property
            // was applied.
            List<string> skipped = new List<string>();
            JsonElement jc;
            if (prm.TryGetProperty("color", out jc))
            {
                // -1 is the "no usable value" marker. It fails the 0..255 test below and so turns
                // into a warning.
                int aci = -1; // accept ACI number OR a color name (red/green/...)
                // The cast truncates, so 7.9 becomes ACI 7.
                if (jc.ValueKind == JsonValueKind.Number) { aci = (int)jc.GetDouble(); }
                else if (jc.ValueKind == JsonValueKind.String) { string cs = jc.GetString().Trim(); int nv; aci = int.TryParse(cs, out nv) ? nv : ColorNameToIndex(cs); }
                // Only 0..255 is accepted, so ACI 0 (ByBlock) passes while 256 (ByLayer) and
                // negative values become warnings.
                if (aci >= 0 && aci <= 255) { rec.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)aci); }
                else { skipped.Add("color must be ACI 0-255 or a name (red/yellow/green/cyan/blue/magenta/white) -- NOT applied"); } // acknowledge out-of-range/invalid input instead of a silent skip
            }
            JsonElement jl;
            // A linetype that is not a string, or is an empty string, is ignored with no warning.
            if (prm.TryGetProperty("linetype", out jl) && jl.ValueKind == JsonValueKind.String)
            {
                string lt2 = jl.GetString();
                if (!string.IsNullOrEmpty(lt2))
                {
                    LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
                    // A linetype missing from the drawing is loaded from acad.lin and then from
                    // acadiso.lin. Load exceptions are swallowed, and only the Has check at the
                    // end decides success.
                    if (!ltt.Has(lt2))
                    {
                        try { db.LoadLineTypeFile(lt2, "acad.lin"); } catch { }
                        // The table is fetched again after each load attempt, so that Has also
                        // sees records the load just added.
                        ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
                        if (!ltt.Has(lt2)) { try { db.LoadLineTypeFile(lt2, "acadiso.lin"); } catch { } ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite); }
                    }
                    // When the linetype cannot be resolved, the layer keeps the linetype it
                    // already had.
                    if (ltt.Has(lt2)) { rec.LinetypeObjectId = ltt[lt2]; } else { skipped.Add("linetype '" + lt2 + "' is neither in the drawing nor loadable from acad.lin/acadiso.lin -- NOT applied"); } // acknowledge failure instead of a silent skip
                }
            }
            JsonElement jw;
            if (prm.TryGetProperty("lineweight", out jw))
            {
                // int.MinValue marks "no usable value", so input that cannot be read is dropped
                // without a warning.
                int lw = int.MinValue;
                // GetInt32 accepts only whole numbers. A fractional JSON value such as 0.35 throws
                // here, and the exception leaves the method.
                if (jw.ValueKind == JsonValueKind.Number) { lw = jw.GetInt32(); }
                else { int li; if (jw.ValueKind == JsonValueKind.String && int.TryParse(jw.GetString(), out li)) { lw = li; } }
                if (lw != int.MinValue)
                {
                    int target = lw;
                    // Only exact enum values pass: 50 maps to a 0.50 mm lineweight, while 45 is
                    // refused. The enum's negative members, such as -3 for the default lineweight,
                    // are defined values and pass as well.
                    if (Enum.IsDefined(typeof(LineWeight), target)) { rec.LineWeight = (LineWeight)target; }
                    else { skipped.Add("lineweight " + target + " is not a valid ACAD lineweight -- NOT applied. Valid (1/100 mm): 0,5,9,13,15,18,20,25,30,35,40,50,53,60,70,80,90,100,106,120,140,158,200,211; -3=Default"); } // acknowledge invalid input together with the valid set
                }
            }
            JsonElement jd;
            // The description is applied only when it is a string, so an empty string clears an
            // existing description.
            if (prm.TryGetProperty("description", out jd) && jd.ValueKind == JsonValueKind.String) { rec.Description = jd.GetString(); }
            // Created is true only when this call added the record, so reusing an existing layer
            // reports false.
            return (created, skipped.Count == 0 ? null : string.Join("; ", skipped));
        }

        /// <summary>Degrees to radians.</summary>
        private static double DegToRad(double deg)
        {
            // For example, 90 degrees gives 90 × π / 180 ≈ 1.5708 radians.
            return deg * Math.PI / 180;
        }

        /// <summary>Resolve a {x,y,z} JSON element — also accept [x,y,z] arrays (tool callers stringify point args;
        /// arrays are the natural 3D point shape, so never assume records-only).</summary>
        private static Point3d GetP3(JsonElement prm, string key, string ax, string ay)
        {
            JsonElement el;
            // Three shapes are tried in order: a nested {x,y,z} object, an array of at least two
            // entries, and finally flat keys. A key holding any other shape falls through to the
            // flat-key lookup.
            if (prm.TryGetProperty(key, out el))
            {
                if (el.ValueKind == JsonValueKind.Object)
                {
                    // A missing axis defaults to 0, so {"x":1,"y":2} becomes (1,2,0).
                    double px = GetD(el, "x", 0), py = GetD(el, "y", 0), pz = GetD(el, "z", 0);
                    return new Point3d(px, py, pz);
                }
                if (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() >= 2)
                {
                    JsonElement[] av = el.EnumerateArray().ToArray();
                    // a non-numeric element must not poison the whole point into (0,0,0) — default just that axis
                    double vx = av[0].ValueKind == JsonValueKind.Number ? av[0].GetDouble() : 0;
                    double vy = av[1].ValueKind == JsonValueKind.Number ? av[1].GetDouble() : 0;
                    // Each axis falls back to 0 on its own. [3,"a",5] gives (3,0,5) and [1,2]
                    // gives (1,2,0); numeric strings inside an array are not parsed and also give
                    // 0.
                    double vz = av.Length >= 3 && av[2].ValueKind == JsonValueKind.Number ? av[2].GetDouble() : 0;
                    return new Point3d(vx, vy, vz);
                }
            }
            // In the flat fallback, "key.x" is tried first, then ax, then 0; with key "p" and ax
            // "px", either {"p.x":5} or {"px":5} gives x = 5. The z axis falls back to a bare "z"
            // key whatever the point is called.
            double x = GetD(prm, key + ".x", GetD(prm, ax, 0));
            double y = GetD(prm, key + ".y", GetD(prm, ay, 0));
            double z = GetD(prm, key + ".z", GetD(prm, "z", 0));
            return new Point3d(x, y, z);
        }

        /// <summary>Resolve a Point2d from a {x,y} key, a [x,y] array, or bare flat keys (ax/ay or x/y). Mirrors the
        /// 2D sibling of GetP3; default (0,0) only when no accepted shape is present. Guards 2D arg shapes that lack .z.</summary>
        private static Point2d GetP2(JsonElement prm, string key, string ax, string ay)
        {
            JsonElement el;
            // This follows GetP3's order of object, array and flat keys, but with no z axis.
            if (prm.TryGetProperty(key, out el))
            {
                if (el.ValueKind == JsonValueKind.Object)
                {
                    double ox = GetD(el, "x", 0);
                    double oy = GetD(el, "y", 0);
                    return new Point2d(ox, oy);
                }
                if (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() >= 2)
                {
                    JsonElement[] av = el.EnumerateArray().ToArray();
                    // A non-numeric array entry gives 0 on that axis only, so ["a",4] becomes
                    // (0,4).
                    double vx = av[0].ValueKind == JsonValueKind.Number ? av[0].GetDouble() : 0;
                    double vy = av[1].ValueKind == JsonValueKind.Number ? av[1].GetDouble() : 0;
                    return new Point2d(vx, vy);
                }
            }
            // The flat fallback runs when the key is absent, is some other kind, or is an array
            // shorter than two, for example {"p.x":2} or {"px":2}.
            double x = GetD(prm, key + ".x", GetD(prm, ax, 0));
            double y = GetD(prm, key + ".y", GetD(prm, ay, 0));
            return new Point2d(x, y);
        }

        /// <summary>Parse a points array whose elements are [x,y] or {x,y} (2D). A numeric element becomes a point
        /// from array or record shape; an empty/unusable entry is rejected so (0,0) is never fabricated silently.
        /// 2D mirror of GetPoint3List: a mixed array parses both shapes; only truly empty/unusable input throws
        /// (so CLEAN_POLYLINE/POLYLINE_FROM_TABLE/POLYLINE_SPLICE can never fabricate an all-zero polyline).</summary>
        private static List<Point2d> GetPointList(JsonElement prm, string key)
        {
            List<Point2d> list = new List<Point2d>();
            JsonElement el;
            // A missing key, or one that is not an array, leaves the list empty, and the check at
            // the end then throws.
            if (prm.TryGetProperty(key, out el) && el.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in el.EnumerateArray())
                {
                    if (p.ValueKind == JsonValueKind.Array)
                    {
                        List<JsonElement> av = p.EnumerateArray().ToList();
                        // Extra entries are ignored, so [1,2,3] becomes (1,2). A string entry such
                        // as ["1",2] makes GetDouble throw.
                        if (av.Count >= 2) { list.Add(new Point2d(av[0].GetDouble(), av[1].GetDouble())); }
                        else if (av.Count == 1) { list.Add(new Point2d(av[0].GetDouble(), 0)); }
                        else { throw new ArgumentException("'" + key + "' 里有空坐标数组"); }
                    }
                    else if (p.ValueKind == JsonValueKind.Object) { list.Add(new Point2d(GetD(p, "x", 0), GetD(p, "y", 0))); }
                    else { throw new ArgumentException("'" + key + "' 的元素既不是 [x,y] 也不是 {x,y}：" + p.ValueKind); }
                }
            }
            // This rule holds for every caller: an empty result is an error and is never returned
            // as an empty list.
            if (list.Count == 0) { throw new ArgumentException("'" + key + "' needs at least one point"); }
            return list;
        }

        /// <summary>Parse a points array whose elements are {x,y,z} records (3D). Any element missing an axis
        /// defaults that axis to 0 via GetD.</summary>
        private static List<Point3d> GetPoint3List(JsonElement prm, string key)
        {
            List<Point3d> list = new List<Point3d>();
            JsonElement el;
            // Every element is read as a record, one axis at a time through GetD, with no check on
            // its shape, unlike GetPointList.
            if (prm.TryGetProperty(key, out el) && el.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in el.EnumerateArray())
                {
                    list.Add(new Point3d(GetD(p, "x", 0), GetD(p, "y", 0), GetD(p, "z", 0)));
                }
            }
            // A missing key or an empty array throws, so callers always get at least one point.
            if (list.Count == 0) { throw new ArgumentException("'" + key + "' needs at least one point"); }
            return list;
        }

        /// <summary>3D points array under "points": true when it holds at least one [{x,y,z},...] record.</summary>
        private static bool TryPoints3(JsonElement prm, out List<Point3d> list)
        {
            // The list is empty, never null, when the method returns false, so callers may use it
            // either way.
            list = new List<Point3d>();
            JsonElement el;
            if (prm.TryGetProperty("points", out el) && el.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in el.EnumerateArray())
                    list.Add(new Point3d(GetD(p, "x", 0), GetD(p, "y", 0), GetD(p, "z", 0)));
            }
            return list.Count > 0;
        }

        /// <summary>An entity's displayed color as drawn in model space (BYLAYER resolved against its layer;
        /// ByBlock/index-0 → black).</summary>
        private static System.Drawing.Color ResolveDrawColor(Transaction tr, Entity ent, Database db)
        {
            Autodesk.AutoCAD.Colors.Color ac = ent.Color;
            // Index 256 is ByLayer, which is read from the entity's layer. If the layer is not in
            // the table, the entity's own colour is kept.
            if (ac.ColorIndex == 256)
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(ent.Layer)) { ac = ((LayerTableRecord)tr.GetObject(lt[ent.Layer], OpenMode.ForRead)).Color; } // BYLAYER → layer color
            }
            // ByBlock is not resolved against an enclosing insert, so such entities always draw
            // black.
            if (ac.ColorIndex == 0 || ac.IsByBlock) { return System.Drawing.Color.Black; } // ByBlock/index0 → default ink
            System.Drawing.Color rgb = ac.ColorValue;
            // Alpha is forced to 255 so the preview ink is always opaque.
            System.Drawing.Color full = System.Drawing.Color.FromArgb(255, rgb.R, rgb.G, rgb.B);
            // near-white would vanish on a white background -> draw it black
            if (full.R > 240 && full.G > 240 && full.B > 240) { return System.Drawing.Color.Black; }
            return full;
        }

        /// <summary>Dash pattern (in pen-width units) for a standard AutoCAD linetype name, or null for solid.</summary>
        private static float[] LinetypeDash(string lt)
        {
            if (string.IsNullOrEmpty(lt)) { return null; }
            // Names are compared in upper case, so "dashed" matches. Suffixed names such as
            // "DASHED2" have no case and draw solid. DIVIDE uses the same pattern as CENTER.
            switch (lt.ToUpperInvariant())
            {
                case "DASHED": return new float[] { 5f, 3f };
                case "HIDDEN": return new float[] { 2f, 2f };
                case "CENTER": return new float[] { 10f, 3f, 1.5f, 3f };
                case "PHANTOM": return new float[] { 12f, 3f, 2f, 3f, 2f, 3f };
                case "DIVIDE": return new float[] { 10f, 3f, 1.5f, 3f };
                case "DOT": return new float[] { 1f, 2f };
                case "DASHDOT": return new float[] { 8f, 3f, 1.5f, 3f };
                default: return null;
            }
        }

        /// <summary>Pen whose width follows the entity lineweight when one is assigned AND is not ByLayer/ByBlock/0 —
        /// otherwise falls back to the scale-relative width. Also applies the linetype's dash pattern.</summary>
        private static System.Drawing.Pen MakePen(double s, System.Drawing.Color col, Autodesk.AutoCAD.DatabaseServices.LineWeight lw, string lt)
        {
            // The fallback width is s / 200 with a floor of 1 pixel: s = 1000 gives 5, and s = 100
            // gives 1.
            float w = (float)Math.Max(1, s / 200);
            // ByLayer, ByBlock and zero keep the scale-based width, and the layer's own lineweight
            // is not looked up here.
            if (lw != Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLayer && lw != Autodesk.AutoCAD.DatabaseServices.LineWeight.ByBlock && lw != Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight000)
            {
                int hundredths = (int)lw; // hundredths of a mm, e.g. 25 = 0.25mm
                // The width is hundredths / 30, kept between 1 and 6 pixels: 25 gives 0.83, raised
                // to 1; 50 gives 1.67; 211 gives 7.03, cut to 6. A negative value such as the
                // default (-3) keeps the fallback width.
                if (hundredths > 0) { w = (float)Math.Max(1.0, Math.Min(6.0, hundredths / 30.0)); }
            }
            // Pen is disposable, so the caller owns the returned pen and must dispose of it.
            System.Drawing.Pen pen = new System.Drawing.Pen(col, w);
            float[] dash = LinetypeDash(lt);
            if (dash != null) { pen.DashPattern = dash; }
            return pen;
        }

        /// <summary>Box-footprint proxy for very complex 3D solids: the outline of the extents' plan rectangle.</summary>
        private static void DrawFootprint(System.Drawing.Graphics group, System.Drawing.Pen pen, Func<double, double, System.Drawing.PointF> W, Autodesk.AutoCAD.DatabaseServices.Extents3d ext)
        {
            // The corners are listed in ring order, (min,min), (max,min), (max,max), (min,max), so
            // the polygon closes without crossing itself. The extents' Z values are not used.
            System.Drawing.PointF[] q = new[] { W(ext.MinPoint.X, ext.MinPoint.Y), W(ext.MaxPoint.X, ext.MinPoint.Y), W(ext.MaxPoint.X, ext.MaxPoint.Y), W(ext.MinPoint.X, ext.MaxPoint.Y) };
            group.DrawPolygon(pen, q); // outline only, at the plan footprint
        }

        /// <summary>Model-space coordinate points of a dimension (align: 两点标距; radial: 圆心→弧端; diametric: 弦端; ordinate: 原点→引线端),
        /// for dim_positions' base point. False for angular/3-point and other kinds with no usable fixed points.</summary>
        private static bool DimEndpoints(Dimension dim, out Point3d a, out Point3d b)
        {
            // Both points are set to the origin first, so a false result still leaves them
            // defined.
            a = b = Point3d.Origin;
            AlignedDimension al = dim as AlignedDimension;
            // Aligned and rotated dimensions both use their two extension-line origins as the
            // endpoints.
            if (al != null) { a = al.XLine1Point; b = al.XLine2Point; return true; }
            RotatedDimension rd = dim as RotatedDimension;
            if (rd != null) { a = rd.XLine1Point; b = rd.XLine2Point; return true; }
            RadialDimension rad = dim as RadialDimension;
            // A radial dimension goes from its centre to its chord point. A diametric dimension
            // uses its two chord ends, and an ordinate dimension goes from its origin to its
            // leader end.
            if (rad != null) { a = rad.Center; b = rad.ChordPoint; return true; }
            DiametricDimension dia = dim as DiametricDimension;
            if (dia != null) { a = dia.ChordPoint; b = dia.FarChordPoint; return true; }
            OrdinateDimension ord = dim as OrdinateDimension;
            if (ord != null) { a = ord.Origin; b = ord.LeaderEndPoint; return true; }
            return false;
        }

        /// <summary>Render an INSERT's child entities transformed by `xform` (block geometry + insert scale/rotation/translation)
        /// through the caller's W3 projection.</summary>
        private static void DrawBlockContent(System.Drawing.Graphics group, Transaction tr, BlockReference br, Matrix3d xform, Func<double, double, double, System.Drawing.PointF> W3, double s, Database db, bool iso, int depth)
        {
            // Only the definition's own entities are enumerated, so attribute references held by
            // the insert are not drawn here.
            BlockTableRecord def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId oid in def)
            {
                // The last two arguments are openErased and forceOpenOnLockedLayer, and both are
                // false.
                Entity child = (Entity)tr.GetObject(oid, OpenMode.ForRead, false, false);
                if (child == null) { continue; }
                try
                {
                    // apply the insert transform, then project with the caller's W3
                    Func<double, double, double, System.Drawing.PointF> tw = (x, y, z) => { Point3d wp = xform * new Point3d(x, y, z); return W3(wp.X, wp.Y, wp.Z); };
                    DrawEntity(group, tr, child, tw, s, db, iso, depth);
                }
                catch { /* a child we can't project just doesn't draw */ }
                finally { child.Dispose(); }
            }
        }

        /// <summary>Pick a save target. Prefer Database.Filename when it looks like a real saved drawing; otherwise fall back on what
        /// this session last saved for this document. For a template-based new document (file name starts with acad, e.g. acad.dwt / acadiso.dwt) and
        /// nothing remembered yet, return null — never call db.Save() on a template.</summary>
        private static string ResolveSaveTarget(Document doc, Database db)
        {
            // A null Filename is treated as an empty string, so the name checks below never throw.
            string fn = db.Filename ?? "";
            // A name counts as a real drawing path only when OriginalFileName is set, Filename's
            // file name does not start with "acad" in any case, and it is not a colon-less name containing "Drawing". So
            // "C:\jobs\plan.dwg" passes, while "Drawing1.dwg" and "...\acadiso.dwt" do not.
            bool dbHasPath = !string.IsNullOrEmpty(db.OriginalFileName)
                && !Path.GetFileName(fn).StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                && !(fn.IndexOf("Drawing", StringComparison.OrdinalIgnoreCase) >= 0 && !fn.Contains(":"));
            if (dbHasPath) { return fn; }
            string remembered;
            // The remembered path is keyed by the document's native pointer, and DrawingSave,
            // DrawingSaveAs and SystemQuit record it after each save.
            if (_lastSavePath.TryGetValue(doc.UnmanagedObject.ToInt64(), out remembered) && !string.IsNullOrEmpty(remembered)) { return remembered; }
            // Null makes callers refuse to save, or skip the drawing, rather than guess a path.
            return null;
        }

        /// <summary>Open a .dwg and make it the active document.</summary>
        public string DrawingOpen(JsonElement point)
        {
            string path = GetS(point, "path", "");
            // The file is checked before RunInDoc is entered, so an empty or missing path returns
            // "file not found" straight away.
            if (!File.Exists(path)) { return JsonSerializer.Serialize(new { ok = false, error = "file not found" }); }
            return RunInDoc(delegate {
                // The third argument of Open is forReadOnly, and it is passed as true.
                Document opened = DocumentCollectionExtension.Open(AcadApp.DocumentManager, path, true);
                // The new document is made active, because the other tools here act on
                // MdiActiveDocument.
                AcadApp.DocumentManager.MdiActiveDocument = opened;
                // The returned handle is that of the current space's block table record, as a hex
                // string.
                return JsonSerializer.Serialize(new { ok = true, handle = opened.Database.CurrentSpaceId.Handle.ToString() });
            });
        }

        /// <summary>Save the ACTIVE document to the .dwg it was saved to before.
        /// Uses ResolveSaveTarget to avoid saving a template (e.g., after DRAWING_NEW).</summary>
        public string DrawingSave(JsonElement point)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string target = ResolveSaveTarget(doc, db);
            // Filename is echoed back so the caller can see why the drawing counts as untitled.
            if (target == null) { return JsonSerializer.Serialize(new { ok = false, error = "untitled drawing: call drawing_saveas with an explicit path (refusing to overwrite template)", filename = db.Filename ?? "" }); }
            try
            {
                db.SaveAs(target, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                // The target is recorded only after SaveAs succeeds, so a failed save leaves the
                // remembered path unchanged.
                _lastSavePath[doc.UnmanagedObject.ToInt64()] = target;
                return JsonSerializer.Serialize(new { ok = true, path = target, method = "saveas" });
            }
            catch (System.Exception ex)
            {
                // When SaveAs fails with a message containing "eFiler", the drawing is saved again
                // in place with db.Save(), under a document lock that is released by the using
                // block.
                if (ex.Message.IndexOf("eFiler", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { using (doc.LockDocument()) { db.Save(); } _lastSavePath[doc.UnmanagedObject.ToInt64()] = target; return JsonSerializer.Serialize(new { ok = true, path = target, method = "save-inplace" }); }
                    catch (System.Exception ex2) { return JsonSerializer.Serialize(new { ok = false, error = "save failed: " + ex2.Message, kind = "busy", retryable = true, hint = "图纸文件被占用：确认没有其它进程打开它，或先关闭后再试", filename = target }); }
                }
                // Any other failure is returned with the target path and leaves _lastSavePath
                // unchanged.
                return JsonSerializer.Serialize(new { ok = false, error = ex.Message, filename = target });
            }
        }

        /// <summary>Save the ACTIVE document to an explicit .dwg path.</summary>
        public string DrawingSaveAs(JsonElement point)
        {
            return RunInDoc(delegate {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                string path = GetS(point, "path", "");
                // An empty path is refused before the database is touched.
                if (string.IsNullOrEmpty(path)) { return JsonSerializer.Serialize(new { ok = false, error = "path required" }); }
                doc.Database.SaveAs(path, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                // Remembering the path lets a later DrawingSave or SystemQuit reuse it even when
                // the name checks in ResolveSaveTarget would refuse it.
                _lastSavePath[doc.UnmanagedObject.ToInt64()] = path;
                return JsonSerializer.Serialize(new { ok = true, path = path });
            });
        }

        /// <summary>Tool: system_quit — exits AutoCAD itself with an explicit save decision (default save,
        /// pass save=0 to discard): modified drawings are saved to their resolved target, every document is
        /// closed, then AutoCAD is asked to quit. A drawing whose save fails stays open, and AutoCAD keeps
        /// running.</summary>
        public string SystemQuit(JsonElement point)
        {
            // Saving is on by default, and any non-zero value counts as "save".
            bool save = GetI(point, "save", 1) != 0;
            DocumentCollection docs = AcadApp.DocumentManager;
            List<string> saved = new List<string>();
            List<string> skipped = new List<string>();
            List<Document> snapshot = new List<Document>();
            List<Document> kept = new List<Document>(); // save wanted but not done: left open
            // The documents are copied first because closing them later changes the collection
            // while it is being enumerated.
            foreach (Document d in docs) { snapshot.Add(d); }
            foreach (Document doc in snapshot)
            {
                try
                {
                    // DBMOD reports on the active document, so each document is activated before
                    // it is read.
                    docs.MdiActiveDocument = doc; // saving/quit operate on the active doc
                    // When DBMOD cannot be read, the document counts as unmodified and is not
                    // saved.
                    int dbmod = 0; try { dbmod = Convert.ToInt32(AcadApp.GetSystemVariable("DBMOD")); } catch { }
                    if (save && dbmod != 0)
                    {
                        string target = ResolveSaveTarget(doc, doc.Database);
                        // An untitled drawing with no remembered path is listed in errors rather
                        // than saved as a template.
                        if (target != null)
                        {
                            doc.Database.SaveAs(target, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                            _lastSavePath[doc.UnmanagedObject.ToInt64()] = target;
                            saved.Add(target);
                        }
                        else { skipped.Add("unsaved untitled drawing skipped (no path): " + (doc.Name ?? "?")); kept.Add(doc); }
                    }
                }
                catch (System.Exception ex) { skipped.Add((doc.Name ?? "?") + ": " + ex.Message); if (save) kept.Add(doc); }
            }
            // Close documents before quitting — quitting with an open modified document triggers AutoCAD's own
            // "save changes to drawing?" dialog, which would hang this unattended tool.
            foreach (Document doc in snapshot)
            {
                // Every document is closed without saving, because any wanted changes were saved
                // above; one whose save failed stays open. Close errors are ignored.
                if (kept.Contains(doc)) { continue; }
                try { DocumentExtension.CloseAndDiscard(doc); } catch { }
            }
            if (kept.Count == 0)
            {
                try { AcadApp.Quit(); }
                catch (System.Exception ex) { skipped.Add("quit: " + ex.Message); }
            }
            // ok is true once the quit has been requested; a drawing left open by a failed save
            // stops the quit and gives ok false. Per-document problems appear in "errors".
            return JsonSerializer.Serialize(new { ok = kept.Count == 0, saved = saved, errors = skipped, quitting = kept.Count == 0 });
        }

        /// <summary>DRAWING_CLOSE — close the ACTIVE document (or all of them with all=1) without quitting AutoCAD.
        /// save=1 saves each document before closing it; otherwise unsaved changes are discarded.
        /// The last open document is never closed.</summary>
        public string DrawingClose(JsonElement point)
        {
            // Both flags default to off, so by default only the active drawing is closed and its
            // changes are discarded.
            bool all = GetI(point, "all", 0) != 0;
            bool save = GetI(point, "save", 0) != 0;
            DocumentCollection docs = AcadApp.DocumentManager;
            try
            {
                List<Document> snapshot = new List<Document>();
                // The documents are copied first so that closing them does not change the
                // collection being enumerated.
                foreach (Document d in docs) { snapshot.Add(d); }
                if (snapshot.Count == 0) { return JsonSerializer.Serialize(new { ok = false, error = "no document open" }); }
                // With zero or one document open, the tool refuses before anything is closed.
                if (snapshot.Count == 1)
                {
                    return JsonSerializer.Serialize(new { ok = false, kind = "last_document", retryable = false, message = "这是唯一打开的文档，AutoCAD 不允许关闭它", hint = "先 drawing_open 打开另一张图再关这张；要整体退出用 system_quit" });
                }
                int closedCount = 0;
                foreach (Document doc in snapshot)
                {
                    if (!all && !doc.IsActive) { continue; } // without `all`, only the active drawing is closed
                    if (closedCount >= snapshot.Count - 1) { break; } // the last open document stays open
                    string nm = doc.Name ?? "?";
                    try
                    {
                        // CloseAndSave is given the document's Name as its file name. With no
                        // Database the document is closed and discarded instead.
                        if (save && doc.Database != null) { DocumentExtension.CloseAndSave(doc, nm); }
                        else { DocumentExtension.CloseAndDiscard(doc); }
                        closedCount++;
                    }
                    catch (System.Exception ex)
                    { return JsonSerializer.Serialize(new { ok = false, kind = "close_failed", retryable = false, message = "关闭 " + nm + " 失败：" + ex.Message, hint = "eNoDocument 说明该文档已被别处关闭；CAD 有未保存改动时会弹出保存对话框，无人值守场景先 drawing_save 或用 save=0" }); }
                }
                // The "closed" value echoes the mode, "all" or "active", and "count" gives how
                // many documents were actually closed.
                return JsonSerializer.Serialize(new { ok = true, closed = all ? "all" : "active", count = closedCount, quit = false });
            }
            catch (System.Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = ex.Message }); }
        }
    }
}
