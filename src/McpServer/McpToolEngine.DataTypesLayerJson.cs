/*
 * Holds the small nested data types used by the alignment, layer, plot, scene and view tools, plus
 * three handlers that work on the active drawing's database. Each handler opens its own
 * transaction and reads table or dictionary records into plain objects. It commits the transaction
 * and returns the result either as a JSON string or as an anonymous object with an ok flag. Only
 * EnsureLayerJson writes: CreateLayer runs inside its transaction, and the layer is then read back
 * from that same transaction.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    private sealed partial class GeCurve
    {
        public List<GeP2> Verts = new();
        /// <summary>
        /// A line's length uses only its first two vertices, so a line with fewer than two throws.
        /// An arc or circle uses R times Sweep, which is the arc length when Sweep is in radians.
        /// Any other kind sums its vertex-to-vertex segments.
        /// </summary>
        public void RecalcLength()
        {
            if (Kind == GeKind.Line) { Length = (Verts[1] - Verts[0]).Len; return; }
            if (Kind == GeKind.Arc || Kind == GeKind.Circle) { Length = R * Sweep; return; }   // 圆弧/圆
            int n = Verts.Count;
            // A closed shape gets one extra segment, which the modulo wraps from the last vertex
            // back to Verts[0]. For example, 3 closed vertices give 3 segments and 3 open ones
            // give 2. Math.Max turns an empty open list into 0 segments instead of -1, so Length
            // becomes 0.
            int segs = Closed ? n : Math.Max(0, n - 1);
            double s = 0;
            for (int i = 0; i < segs; i++) s += (Verts[(i + 1) % n] - Verts[i]).Len;
            Length = s;
        }
    }
    /// <summary>
    /// A piece is either a straight piece from A to B or, when IsArc is set, an arc given by centre
    /// C, radius R, start angle A0 and Sweep.
    /// </summary>
    private sealed class GePiece
    {
        public bool IsArc;
        public GeP2 A, B;            // 直线段的端点
        public GeP2 C; public double R, A0, Sweep;   // 圆弧段
        public double S0, S1;        // 本件对应的桩号区间
        public bool Infinite;        // 无穷直线
    }
    private sealed class GeHit
    {
        public GeP2 P;               // 交点坐标
        public double SA, SB;        // 在两个走廊线上的桩号
    }
    private sealed class LayerIsoSnapshot
    {
        public string DocName = null!;
        public Dictionary<string, bool> Frozen = null!;
    }
    private sealed class LayerStateCandidate
    {
        public string Label = null!;
        public Func<ObjectId> Resolve = null!;
    }
    private sealed class PlotPromptRule
    {
        public string[] Keys = null!;
        public string Answer = null!;
        public Func<string, string>? Resolve;
        public string Why = null!;
        /// <summary>
        /// Compares the prompt against each key as a case-insensitive substring and returns true on
        /// the first key found. A rule with an empty Keys array never matches.
        /// </summary>
        public bool Matches(string prompt)
        {
            foreach (var k in Keys) if (prompt.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// When Resolve is set it computes the answer from the prompt, and the fixed Answer is then
        /// ignored.
        /// </summary>
        public string AnswerFor(string prompt) => Resolve is null ? Answer : Resolve(prompt);
    }

    private sealed class SceneItem
    {
        public string Handle = null!;
        public string Type = null!;
        public string Layer = null!;
        public int Color;
        public double MinX, MinY, MaxX, MaxY;
    }
    private sealed class SceneSnapshotData
    {
        public string Id = null!;
        public DateTime TakenAt;
        /// <summary>
        /// Items are keyed case-insensitively, so two keys that differ only in letter case share
        /// one entry.
        /// </summary>
        public Dictionary<string, SceneItem> Items = new(StringComparer.OrdinalIgnoreCase);
    }

    // VIEW_INSPECT：累积包围盒
    private sealed class VwBox
    {
        public bool Has;
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public int Count;
        /// <summary>
        /// The first extents added set the box outright, and Has marks that, so the zero defaults
        /// are never taken as bounds. Later extents only widen the box. Count counts every extents
        /// added, including the first.
        /// </summary>
        public void Add(Extents3d e)
        {
            if (!Has)
            {
                MinX = e.MinPoint.X; MinY = e.MinPoint.Y; MinZ = e.MinPoint.Z;
                MaxX = e.MaxPoint.X; MaxY = e.MaxPoint.Y; MaxZ = e.MaxPoint.Z;
                Has = true;
            }
            else
            {
                if (e.MinPoint.X < MinX) MinX = e.MinPoint.X;
                if (e.MinPoint.Y < MinY) MinY = e.MinPoint.Y;
                if (e.MinPoint.Z < MinZ) MinZ = e.MinPoint.Z;
                if (e.MaxPoint.X > MaxX) MaxX = e.MaxPoint.X;
                if (e.MaxPoint.Y > MaxY) MaxY = e.MaxPoint.Y;
                if (e.MaxPoint.Z > MaxZ) MaxZ = e.MaxPoint.Z;
            }
            Count++;
        }
    }

    // VIEW_INSPECT：当前视口快照
    private sealed class VwSnapshot
    {
        public string Tag = null!;
        public bool IsPaper;
        public Point2d Center;
        public double Height, Width;
        public Point3d Target;
        public Vector3d Dir;
        public double Twist;
    }

    // 列出当前图纸的全部图层
    private static string ListLayersJson()
    {
        var db = CoreApp.DocumentManager.MdiActiveDocument.Database;
        var layers = new List<Dictionary<string, object>>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            string current = "";
            // If CLAYER cannot be read, current stays empty and no layer is flagged is_current.
            try { current = (string)CoreApp.GetSystemVariable("CLAYER"); } catch { }
            foreach (ObjectId id in lt)
            {
                var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                layers.Add(new Dictionary<string, object>
                {
                    ["name"] = ltr.Name,
                    ["color"] = ltr.Color.ColorIndex,
                    ["frozen"] = ltr.IsFrozen,
                    ["locked"] = ltr.IsLocked,
                    ["off"] = ltr.IsOff,
                    ["linetype"] = LinetypeNameOf(tr, ltr),
                    ["lineweight"] = (int)(short)ltr.LineWeight,
                    ["is_current"] = string.Equals(ltr.Name, current, StringComparison.OrdinalIgnoreCase)
                });
            }
            tr.Commit();
            return JsonSerializer.Serialize(new { ok = true, current_layer = current, layers });
        }
    }

    // 列出图纸里的光栅图像定义
    private static object ListRasterImages()
    {
        AcadDocument doc = CoreApp.DocumentManager.MdiActiveDocument;
        if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
        var db = doc.Database;
        var items = new List<object>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            ObjectId dictId = RasterImageDef.GetImageDictionary(db);
            // A missing or erased image dictionary still counts as success, with zero items.
            // Returning here leaves the using block without committing.
            if (dictId.IsNull || dictId.IsErased)
                return new { ok = true, count = 0, items, hint = "这张图里没有光栅图像字典（从未插入过图片）" };
            var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                RasterImageDef? def;
                // Entries that fail to open, or that are not RasterImageDef, are skipped without
                // being reported.
                try { def = tr.GetObject(entry.Value, OpenMode.ForRead) as RasterImageDef; }
                catch { continue; }
                if (def == null) continue;
                int references;
                bool locked = false;
                // A failed reference count is reported as -1, so it stays distinct from a real
                // count of 0.
                try { references = def.GetEntityCount(ref locked); }
                catch { references = -1; }
                items.Add(new
                {
                    name = entry.Key,
                    sourcePath = def.SourceFileName ?? "",
                    activePath = def.ActiveFileName ?? "",
                    loaded = def.IsLoaded,
                    embedded = def.IsEmbedded,
                    references,
                    pixels = new[] { def.Size.X, def.Size.Y },
                    mmPerPixel = new[] { def.ResolutionMMPerPixel.X, def.ResolutionMMPerPixel.Y },
                    handle = def.Handle.ToString()
                });
            }
            tr.Commit();
        }
        return new { ok = true, count = items.Count, items };
    }

    // 新建（或确认）图层并回报其属性
    private static string EnsureLayerJson(JsonElement args)
    {
        var db = CoreApp.DocumentManager.MdiActiveDocument.Database;
        // The name is read separately so the layer record can be fetched after CreateLayer runs.
        // The LayerTable indexer throws if no layer of that name exists at that point.
        string name = GetS(args, "name", "L");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // created and warning come straight from CreateLayer and are passed into the JSON
            // unchanged.
            var (created, warning) = CreateLayer(tr, db, args);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var ltr = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead);
            int color = ltr.Color.ColorIndex;
            string linetype = "";
            // If the linetype record cannot be opened, linetype stays an empty string instead of
            // failing the call.
            try { linetype = ((LinetypeTableRecord)tr.GetObject(ltr.LinetypeObjectId, OpenMode.ForRead)).Name; } catch { }
            int lineweight = (short)ltr.LineWeight;
            tr.Commit();
            return JsonSerializer.Serialize(new { ok = true, layer = name, created, color, linetype, lineweight, warning });
        }
    }
}
