/*
 * Helpers for viewport requests and replies. They read flags, points, vectors and handle lists
 * from request JSON, shape points and vectors into reply objects, test whether a UCS is world,
 * look up a UCS record name and copy a named view field by field.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    partial class McpToolEngine
    {
        /// <summary>
        /// Only JSON true or false are read as flags, so "true" or 1 yield def. TryGetProperty
        /// throws when args is not an object.
        /// </summary>
        static bool VwFlag(JsonElement args, string key, bool def)
        {
            if (!args.TryGetProperty(key, out JsonElement v)) return def;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            return def;
        }
        static Point3d? VwPoint3(JsonElement args, string key, double defZ = 0)
        {
            // A missing key, or an array with fewer than two items, gives null. For [1,2] the
            // result is (1,2,defZ). GetDouble throws on non-numeric items.
            if (!args.TryGetProperty(key, out JsonElement a) || a.ValueKind != JsonValueKind.Array) return null;
            JsonElement[] arr = new List<JsonElement>(a.EnumerateArray()).ToArray();
            if (arr.Length < 2) return null;
            return new Point3d(arr[0].GetDouble(), arr[1].GetDouble(), arr.Length >= 3 ? arr[2].GetDouble() : defZ);
        }
        static Vector3d? VwVector3(JsonElement args, string key)
        {
            // Reuses the point parsing, so a two-item array gives a vector with z = 0.
            Point3d? p = VwPoint3(args, key);
            return p == null ? (Vector3d?)null : new Vector3d(p.Value.X, p.Value.Y, p.Value.Z);
        }
        static List<string> VwHandles(JsonElement args)
        {
            var list = new List<string>();
            // Entries that are not strings are skipped, and a missing handles key gives an empty
            // list.
            if (args.TryGetProperty("handles", out JsonElement a) && a.ValueKind == JsonValueKind.Array)
                foreach (JsonElement h in a.EnumerateArray()) if (h.ValueKind == JsonValueKind.String) list.Add(h.GetString());
            return list;
        }
        static object VwPt(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };
        static object VwPt(Point2d p) => new { x = p.X, y = p.Y };
        static object VwVec(Vector3d v) => new { x = v.X, y = v.Y, z = v.Z };

        /// <summary>
        /// 判定是否为世界 UCS：原点接近 ORIGIN，且 x 与 WORLDX 同向、y 与 WORLDY 同向。
        /// </summary>
        static bool VwIsWorldUcs(Point3d origin, Vector3d x, Vector3d y) =>
            origin.DistanceTo(Point3d.Origin) < GeomTolAng &&
            x.IsParallelTo(Vector3d.XAxis, new Tolerance(GeomTolAng, GeomTolAng)) && x.DotProduct(Vector3d.XAxis) > 0 &&
            y.IsParallelTo(Vector3d.YAxis, new Tolerance(GeomTolAng, GeomTolAng)) && y.DotProduct(Vector3d.YAxis) > 0;

        static string VwUcsRecordName(Transaction tr, ObjectId id)
        {
            // Null or erased ids and any failure to open the record all return null.
            if (id.IsNull || id.IsErased) return null;
            try { return ((UcsTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name; } catch { return null; }
        }

        /// <summary>克隆一条命名视图记录 —— 逐字段拷贝</summary>
        static ViewTableRecord VwCloneView(ViewTableRecord src)
        {
            // The plain fields are set in the initializer. The clip distances and the UCS are
            // copied on their own below, each in its own try block, so a throwing property skips
            // only that field.
            var dst = new ViewTableRecord
            {
                CenterPoint = src.CenterPoint,
                Height = src.Height,
                Width = src.Width,
                Target = src.Target,
                ViewDirection = src.ViewDirection,
                ViewTwist = src.ViewTwist,
                PerspectiveEnabled = src.PerspectiveEnabled,
                LensLength = src.LensLength,
                Elevation = src.Elevation,
                FrontClipEnabled = src.FrontClipEnabled,
                BackClipEnabled = src.BackClipEnabled
            };
            try { dst.FrontClipDistance = src.FrontClipDistance; } catch { }
            try { dst.BackClipDistance = src.BackClipDistance; } catch { }
            // A null UcsName on the source makes the copy use the world UCS.
            try { if (!src.UcsName.IsNull) dst.SetUcs(src.UcsName); else dst.SetUcsToWorld(); } catch { }
            return dst;
        }
    }
}
