/*
 * Terrain tools for the drawing. TryExecuteTerrain sends each terrain_ name to its handler.
 * terrain_put parses point and contour input, builds a surface with GroundTinBuilder, turns it
 * into a TerrainRecord and writes it through TerrainStore inside a transaction. List, get and
 * delete read or remove the stored records. Every handler fetches the database on its own and
 * reports its own failures as dictionaries with ok=false and kind terrain_error.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using CadQuantityTakeoffToolbox.Features.Civil;
    using CadQuantityTakeoffToolbox.Features.Linear;

    partial class McpToolEngine
    {
        /// <summary>
        /// 地面高程建模 + 图内持久化。
        ///
        ///   terrain_put    主入口。`points` + `contours` 两路输入建网,
        ///                  等高线按 contour_step 加密;建好后存进当前图。
        ///   terrain_list   列出当图已建网的地形。
        ///   terrain_get    读回一张地形;可带 x,y 查该点高程。
        ///   terrain_delete 按编号删除。
        ///
        /// 编号默认 "T" + (当图已有地形数 + 1),已占用则顺延;也可以显式传 id。
        /// </summary>
        private bool TryExecuteTerrain(string name, JsonElement? paramsEl, out object result)
        {
            result = null;
            // Returning false lets the caller try other tool families for names outside the
            // terrain_ prefix. Returning true means the name was handled, even when the result is
            // an error dictionary.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("terrain_", StringComparison.Ordinal)) return false;
            // A missing params element becomes a default JsonElement. Its ValueKind is not Object,
            // so the point and contour readers return empty lists, and terrain_put then fails with
            // the no-input message.
            JsonElement p = paramsEl ?? default;
            switch (name)
            {
                case "terrain_put": result = TerrainPut(p); return true;
                case "terrain_list": result = TerrainList(); return true;
                case "terrain_get": result = TerrainGet(p); return true;
                case "terrain_delete": result = TerrainDelete(p); return true;
                // An unknown terrain_ name also returns false, so it is treated as unhandled
                // rather than failed.
                default: return false;
            }
        }

        /// <summary>terrain_put:建网 + 加密等高线 + 图内持久化。</summary>
        private object TerrainPut(JsonElement args)
        {
            Database db = AlignmentDatabase();
            if (db == null) return TerrainError("没有打开的文档");
            List<TinVertex> soundings = ReadTerrainPoints(args);
            List<GroundContour> contours = ReadTerrainContours(args);
            // The empty-input check runs before options are built or the store is read, so nothing
            // is touched on this path.
            if (soundings.Count == 0 && contours.Count == 0)
                return TerrainError("没有输入：points（[x,y,z] 数组）与 contours（{z, points:[[x,y]]} 数组）至少给一个");
            var options = new GroundBuildOptions
            {
                ContourStep = GetD(args, "contour_step", 2.0),
                AnomalySearchRadius = GetD(args, "anomaly_radius", 20.0),
                HeightJumpLimit = GetD(args, "height_jump_limit", 50.0)
            };
            int maxPoints = AlignmentInt(args, "max_points", 20000);
            // A max_points of zero or less leaves MaxPoints at whatever GroundBuildOptions sets by
            // default. Only a positive value overrides it.
            if (maxPoints > 0) options.MaxPoints = maxPoints;
            // Zero is allowed here and is the vertices-only mode. Only a negative step is
            // rejected.
            if (options.ContourStep < 0)
                return TerrainError("contour_step 不能为负（0 = 只取折线顶点）");

            // 编号:默认 "T" + 已有数量 + 1,已占用则顺延
            List<TerrainRecord> existing = TerrainStore.ReadAll(db);
            // The guess starts from the number of stored records. With two terrains already stored
            // it is "T3", moving on while that id is already in use. The invariant culture keeps the digits plain.
            int nextNo = existing.Count + 1;
            while (existing.Any(r => string.Equals(r.Id, "T" + nextNo.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))) nextNo++;
            string nextIdGuess = "T" + nextNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string id = GetS(args, "id", nextIdGuess);
            // An id that is present but blank falls back to the guess, and the name then defaults
            // to that id.
            if (string.IsNullOrWhiteSpace(id)) id = nextIdGuess;
            string name = GetS(args, "name", id);

            // The build runs before any transaction opens, so a failed build leaves the drawing
            // unchanged.
            GroundBuildResult built = GroundTinBuilder.Build(name, contours, soundings, options);
            if (!built.Ok) return TerrainError(built.Error ?? "建网失败");
            TerrainRecord record = TerrainRecord.FromSurface(id, name, built.Surface, built, options.ContourStep);
            // The record is only kept in the drawing once the transaction commits after Write.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TerrainStore.Write(tr, db, record);
                tr.Commit();
            }
            // The z statistics and plan area come from the freshly built surface, while the vertex
            // and triangle counts come from the record.
            TinSurfaceStats stats = built.Surface.Stats;
            // Anomalies are cut to the first ten descriptions, and anomaly_count still reports the
            // full number.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["name"] = record.Name,
                ["vertex_count"] = record.Vertices.Count,
                ["triangle_count"] = record.Triangles.Count,
                ["contour_samples"] = built.ContourSamples,
                ["standalone_points"] = built.StandalonePoints,
                ["input_points"] = built.InputPoints,
                ["merged_vertices"] = built.MergedVertices,
                ["contour_count"] = contours.Count,
                ["contour_step"] = options.ContourStep,
                ["min_z"] = stats.MinZ,
                ["max_z"] = stats.MaxZ,
                ["mean_z"] = stats.MeanZ,
                ["plan_area"] = stats.PlanArea,
                ["coverage"] = built.Coverage,
                ["anomaly_count"] = built.Anomalies.Count,
                ["anomalies"] = built.Anomalies.Take(10).Select(item => item.Describe()).ToList(),
                ["notes"] = built.Notes,
                ["warnings"] = built.Warnings,
                ["describe"] = built.Describe()
            };
        }

        /// <summary>terrain_list:列出当图已建网的地形。</summary>
        private object TerrainList()
        {
            Database db = AlignmentDatabase();
            if (db == null) return TerrainError("没有打开的文档");
            // Only the summary of each record is returned, not its vertices or triangles.
            var items = TerrainStore.ReadAll(db).Select(record => record.ToSummary()).ToList();
            return new Dictionary<string, object> { ["ok"] = true, ["count"] = items.Count, ["items"] = items };
        }

        /// <summary>terrain_get:读回一张地形;带 x,y 时同时返回该点插值高程。</summary>
        private object TerrainGet(JsonElement args)
        {
            Database db = AlignmentDatabase();
            if (db == null) return TerrainError("没有打开的文档");
            string id = GetS(args, "id", "");
            if (string.IsNullOrWhiteSpace(id)) return TerrainError("缺少 id");
            // TryRead supplies the error text that is passed on, such as for an unknown id.
            if (!TerrainStore.TryRead(db, id, out TerrainRecord record, out string error))
                return TerrainError(error);
            // The summary is copied into a new dictionary, and ok, notes and describe are added on
            // top of it.
            var dict = new Dictionary<string, object>(record.ToSummary())
            {
                ["ok"] = true,
                ["notes"] = record.Notes,
                ["describe"] = record.Describe()
            };
            // Elevation is looked up only when both the x and y keys exist. Their values are then
            // read through GetD with 0 as the default.
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("x", out _) && args.TryGetProperty("y", out _))
            {
                double x = GetD(args, "x", 0.0), y = GetD(args, "y", 0.0);
                // ToSurface rebuilds a surface from the stored record on each call. A NaN height
                // is reported as covered=false, without z.
                double z = record.ToSurface().ZAt(x, y);
                if (!double.IsNaN(z)) dict["z"] = z;
                dict["covered"] = !double.IsNaN(z);
            }
            return dict;
        }

        /// <summary>terrain_delete:按 id 删除。</summary>
        private object TerrainDelete(JsonElement args)
        {
            Database db = AlignmentDatabase();
            if (db == null) return TerrainError("没有打开的文档");
            string id = GetS(args, "id", "");
            if (string.IsNullOrWhiteSpace(id)) return TerrainError("缺少 id");
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The transaction commits even when nothing was removed. In that case ok is false
                // and the drawing is left unchanged.
                bool removed = TerrainStore.Remove(tr, db, id);
                tr.Commit();
                return new Dictionary<string, object> { ["ok"] = removed, ["id"] = id };
            }
        }

        /// <summary>
        /// Accepts each point as an array or as an object. In an array, non-numeric entries are
        /// dropped and the first three numbers are used, so [1,2] is skipped and ["a",1,2,3] gives
        /// (1,2,3). In an object, missing x, y or z become 0, so {"x":5} gives (5,0,0).
        /// </summary>
        private static List<TinVertex> ReadTerrainPoints(JsonElement args)
        {
            var list = new List<TinVertex>();
            if (args.ValueKind != JsonValueKind.Object) return list;
            if (!args.TryGetProperty("points", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement item in arr.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Array)
                {
                    List<double> v = item.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.Number).Select(value => value.GetDouble()).ToList();
                    if (v.Count >= 3) list.Add(new TinVertex(v[0], v[1], v[2]));
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    list.Add(new TinVertex(GetD(item, "x", 0.0), GetD(item, "y", 0.0), GetD(item, "z", 0.0)));
                }
            }
            return list;
        }

        /// <summary>
        /// A contour needs a numeric z and at least two numeric [x,y] pairs, otherwise it is
        /// dropped. closed counts when it is JSON true or a number whose absolute value exceeds
        /// GeomTolAng. So closed:1 closes the contour, while closed:"yes" does not set Closed.
        /// </summary>
        private static List<GroundContour> ReadTerrainContours(JsonElement args)
        {
            var list = new List<GroundContour>();
            if (args.ValueKind != JsonValueKind.Object) return list;
            if (!args.TryGetProperty("contours", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!item.TryGetProperty("z", out JsonElement zEl) || zEl.ValueKind != JsonValueKind.Number) continue;
                var contour = new GroundContour { Elevation = zEl.GetDouble() };
                if (item.TryGetProperty("closed", out JsonElement closedEl)
                    && (closedEl.ValueKind == JsonValueKind.True || (closedEl.ValueKind == JsonValueKind.Number && Math.Abs(closedEl.GetDouble()) > GeomTolAng)))
                    contour.Closed = true;
                if (item.TryGetProperty("points", out JsonElement ptsArr) && ptsArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement pt in ptsArr.EnumerateArray())
                    {
                        if (pt.ValueKind != JsonValueKind.Array) continue;
                        var pair = pt.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.Number).Select(value => value.GetDouble()).ToList();
                        if (pair.Count >= 2) contour.Points.Add(new Point2D(pair[0], pair[1]));
                    }
                }
                if (contour.Points.Count >= 2) list.Add(contour);
            }
            return list;
        }

        /// <summary>
        /// A null message is stored as an empty string.
        /// </summary>
        private static Dictionary<string, object> TerrainError(string message) => new Dictionary<string, object>
        {
            ["ok"] = false, ["kind"] = "terrain_error", ["message"] = message ?? ""
        };
    }
}
