/*
 * Pieces of the tool engine that its handlers call and no file declares: the view record shape and
 * copy of the named-view tools, the read-back check of ucs_named_restore, the description of a
 * visual style, the field get/set bodies (FieldGetRequest/FieldSetRequest under the names
 * McpToolEngine.SelectHyperlinkField.cs calls), the current layer of layer_merge, the whole-curve
 * range helpers of the trim tool, and
 * the request objects whose fields were not declared: the layer edit (LayerSetRequest), the
 * Xrecord write, the section cut handed over as SolidSectionRequest and the table write
 * TableWriteRequest, whose writing body is here.
 */
using System.Text.Json;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // ---------------------------------------------------------------- 视图

    /// <summary>视图记录的形状（与 view_named_list 的条目一致）。</summary>
    private static object VwViewShape(ViewTableRecord v) => new
    {
        name = v.Name,
        paperspace = v.IsPaperspaceView,
        center = VwPt(v.CenterPoint),
        height = v.Height,
        width = v.Width,
        target = VwPt(v.Target),
        viewDirection = VwVec(v.ViewDirection),
        viewTwist = v.ViewTwist,
        perspective = v.PerspectiveEnabled,
    };

    /// <summary>把快照的六项（中心、高、宽、目标、方向、扭转）写进视图记录。</summary>
    private static void ApplyViewRecord(ViewTableRecord rec, VwSnapshot snap)
    {
        // Only these six values are copied; the name, the paperspace flag and the perspective
        // setting stay as the record already has them.
        rec.CenterPoint = snap.Center;
        rec.Height = snap.Height;
        rec.Width = snap.Width;
        rec.Target = snap.Target;
        rec.ViewDirection = snap.Dir;
        rec.ViewTwist = snap.Twist;
    }

    /// <summary>视觉样式名的中文说明；不认识的名字返回 null。</summary>
    private static string? VwStyleDesc(string name)
    {
        // Null counts as empty, and the name is trimmed and lowercased, so "  Realistic " matches
        // "realistic"; inner spaces must match exactly, so "shadedwithedges" returns null.
        switch ((name ?? "").Trim().ToLowerInvariant())
        {
            case "2dwireframe": case "wireframe2d": return "二维线框";
            case "wireframe": case "3dwireframe": return "三维线框";
            case "hidden": case "3d hidden": return "消隐";
            case "realistic": return "真实";
            case "conceptual": return "概念";
            case "shaded": return "着色";
            case "shaded with edges": return "带边缘着色";
            case "shades of gray": return "灰度";
            case "sketchy": return "勾画";
            case "x-ray": return "X 射线";
            case "basic": return "基本";
            default: return null;
        }
    }

    // ---------------------------------------------------------------- UCS 读回

    /// <summary>ucs_named_restore 的请求值（记录里的原点/轴）与读回值。</summary>
    private struct UcsReadback
    {
        /// <summary>
        /// The first three fields hold the values taken from the stored record, and the now* fields
        /// hold what was read back after the restore; UcsReadbackMatches compares them pair by
        /// pair.
        /// </summary>
        public Point3d origin;
        public Vector3d xAxis;
        public Vector3d yAxis;
        public Point3d nowOrigin;
        public Vector3d nowX;
        public Vector3d nowY;
    }

    /// <summary>读回的原点和两根轴是否与请求一致（长度容差 1e-6，方向按单位向量比较）。</summary>
    private static bool UcsReadbackMatches(ref UcsReadback s)
    {
        const double tol = 1e-6;
        // A zero-length vector never matches, even against another zero vector. Lengths are
        // ignored because both vectors are normalized, so (2,0,0) matches (1,0,0). For unit
        // vectors at angle θ the difference is 2·sin(θ/2), so the 1e-6 limit allows roughly 1e-6
        // radians.
        bool Same(Vector3d a, Vector3d b) => a.Length > 0 && b.Length > 0 && (a.GetNormal() - b.GetNormal()).Length <= tol;
        // The origin is compared by absolute distance in drawing units, not relative to scale, and
        // all three tests must pass.
        return s.origin.DistanceTo(s.nowOrigin) <= tol && Same(s.xAxis, s.nowX) && Same(s.yAxis, s.nowY);
    }

    // ---------------------------------------------------------------- 字段

    private static object EntityFieldGetInDoc(string handle) => new FieldGetRequest { handle = handle }.Read();

    /// <summary>
    /// Both field helpers only fill a request object and return whatever its Read or Write returns.
    /// </summary>
    private static object EntityFieldSetInDoc(string handle, string expr, string bare) =>
        new FieldSetRequest { handle = handle, expr = expr, bare = bare }.Write();

    // ---------------------------------------------------------------- 图层

    private static string CurrentLayerName(Transaction tr, Database db)
    {
        // Any exception while opening or casting the current layer yields "0" instead of
        // propagating.
        try { return ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name; }
        catch { return "0"; }
    }

    // ---------------------------------------------------------------- 修剪：整条曲线上的参数

    /// <summary>整条曲线的参数（0 起点 → 1 终点）是否在曲线上，容差按曲线长度折算。</summary>
    private static bool GeInRange(GeCurve c, double s)
    {
        // GeomTolLen is a length, and dividing it by the curve length turns it into a share of the
        // 0..1 parameter. On a curve 1000 units long the allowance is GeomTolLen/1000 at each end.
        // For curves shorter than GeomTolLen, Math.Max makes the tolerance 1, which accepts -1..2
        // and avoids dividing by zero.
        double tol = GeomTolLen / Math.Max(c.Length, GeomTolLen);
        return s >= -tol && s <= 1.0 + tol;
    }

    /// <summary>交点的 SA/SB 已是整条曲线的参数（GePieceX 经片段换算过），原样返回。</summary>
    private static double GeMapS(GeCurve c, double s) => s;

    // ---------------------------------------------------------------- 请求对象

    /// <summary>layer_set 的请求：只有给出的字段会改（null / has* 为 false 表示不动）。</summary>
    private sealed partial class LayerSetRequest
    {
        /// <summary>
        /// The nullable values and the has* flags separate "leave unchanged" from an explicit
        /// value, so an empty description or raw string can still be a requested change.
        /// </summary>
        public string name;
        public bool? on;
        public bool? frozen;
        public bool? locked;
        public bool? plot;
        public Color? wantedColor;
        public bool hasLineType;
        public string lineTypeRaw;
        public bool hasLineWeight;
        public string lineWeightRaw;
        public double? transparency;
        public bool hasDescription;
        public string description;
    }

    private sealed partial class XrecordWriteRequest
    {
        public string handle;
        public List<TypedValue> tv;
        public string key;
        public List<int> codes;
        public int valueCount;
    }

    /// <summary>solid_section 的请求，交给 SectionCutRequest 去剖。</summary>
    private sealed class SolidSectionRequest
    {
        /// <summary>
        /// handles is passed on as the same List instance, not a copy.
        /// </summary>
        public List<string> handles;
        public double height;
        public string layerName;
        public bool hasPlane;
        public Vector3d wantNormal;
        public Point3d wantOrigin;

        /// <summary>
        /// Each field is copied one for one, and the result of CreateSection is returned unchanged.
        /// </summary>
        internal object Run() => new SectionCutRequest
        {
            handles = handles,
            height = height,
            layerName = layerName,
            hasPlane = hasPlane,
            wantNormal = wantNormal,
            wantOrigin = wantOrigin,
        }.CreateSection();
    }

    /// <summary>entity_table_write 的请求与写入：cells（逐格）或 rows（整行）写进原生 TABLE。</summary>
    private sealed class TableWriteRequest
    {
        /// <summary>
        /// Each JsonElement may be enumerated only when its has* flag is set. A default
        /// JsonElement, or one that is not an array, throws on EnumerateArray.
        /// </summary>
        public string handle;
        public bool hasCells;
        public JsonElement cellsEl;
        public bool hasRows;
        public JsonElement rowsEl;

        /// <summary>
        /// 写入：目标超出现有行列时先加行/列，写完 RecomputeTableBlock(true)，提交后再回读最多 12 格。
        /// 负的行列号、不是对象的格子记进 rejected；单格写失败记进 failures。
        /// </summary>
        internal object Write()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return StyFail("no_document", "没有打开的图纸");
            var db = doc.Database;
            var id = HandleToId(db, handle);
            if (id.IsNull || id.IsErased) return StyFail("not_found", "没有这个句柄：" + handle);

            // Entries from cells are added first and entries from rows after them. Writes run in
            // list order, so when both name the same cell, the rows text is what stays.
            var writes = new List<(int Row, int Col, string Text)>();
            var rejected = new List<object>();
            if (hasCells)
            {
                // i advances for every entry, rejected ones included, so each rejected index is
                // the entry's position in the cells array.
                int i = 0;
                foreach (var c in cellsEl.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.Object) { rejected.Add(new { index = i, reason = "不是 {row,col,text} 对象" }); i++; continue; }
                    // A missing row or col defaults to -1 and is rejected; a missing text writes
                    // an empty string.
                    int r = GetI(c, "row", -1), col = GetI(c, "col", -1);
                    if (r < 0 || col < 0) { rejected.Add(new { index = i, reason = "row/col 缺失或为负" }); i++; continue; }
                    writes.Add((r, col, GetS(c, "text", "")));
                    i++;
                }
            }
            if (hasRows)
            {
                // Rows always start at row 0, column 0, and r also counts rejected entries. For
                // example, [["a"], 5, ["b"]] rejects entry 1 and writes "b" to row 2.
                int r = 0;
                foreach (var row in rowsEl.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Array) { rejected.Add(new { row = r, reason = "rows 的每一项应是字符串数组" }); r++; continue; }
                    int col = 0;
                    foreach (var v in row.EnumerateArray())
                    {
                        // Strings are written as they are and JSON null as "". Any other value is
                        // written as its raw JSON text, so 3.5 becomes "3.5" and true becomes
                        // "true".
                        writes.Add((r, col, v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText()));
                        col++;
                    }
                    r++;
                }
            }

            int addedRows = 0, addedCols = 0, written = 0, rows, cols;
            var failures = new List<object>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The object is opened for write before its type is checked. A non-table returns
                // unsupported, and the transaction is disposed without Commit.
                if (!(tr.GetObject(id, OpenMode.ForWrite) is Table table))
                    return StyFail("unsupported", "该句柄不是原生 TABLE 实体", "先用 entity_create {type:'Table'} 建表，或用 entity_table_read 核对句柄");
                if (writes.Count > 0)
                {
                    // New rows and columns copy the height or width of the current last one, which
                    // requires the table to have at least one of each. Example: a 3×2 table
                    // receiving a write at row 4, col 1 needs 5 rows, so 2 are appended and no
                    // columns are added.
                    int needRows = writes.Max(w => w.Row) + 1, needCols = writes.Max(w => w.Col) + 1;
                    if (needRows > table.Rows.Count) { addedRows = needRows - table.Rows.Count; table.InsertRows(table.Rows.Count, table.Rows[table.Rows.Count - 1].Height, addedRows); }
                    if (needCols > table.Columns.Count) { addedCols = needCols - table.Columns.Count; table.InsertColumns(table.Columns.Count, table.Columns[table.Columns.Count - 1].Width, addedCols); }
                }
                foreach (var w in writes)
                {
                    // Each cell has its own try, so one failing cell, such as a non-anchor merged
                    // cell, does not stop the rest; written counts only successes.
                    try { table.Cells[w.Row, w.Col].TextString = w.Text ?? ""; written++; }
                    catch (Exception ex) { failures.Add(new { row = w.Row, col = w.Col, error = ex.Message }); }
                }
                // The table block is recomputed even when nothing was written. The counts are
                // taken afterward, so they include any inserted rows and columns.
                table.RecomputeTableBlock(true);
                rows = table.Rows.Count; cols = table.Columns.Count;
                // Commit runs despite failures, so every cell that did succeed is kept.
                tr.Commit();
            }

            // A fresh transaction after Commit reads the stored text. Only the first 12 writes are
            // read back, failed ones included, and a cell written twice appears twice.
            var readBack = new List<object>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (Table)tr.GetObject(id, OpenMode.ForRead);
                foreach (var w in writes.Take(12))
                    readBack.Add(new { row = w.Row, col = w.Col, text = table.Cells[w.Row, w.Col].TextString });
                tr.Commit();
            }
            // ok reflects failures only. Rejected entries do not make it false when every accepted
            // write succeeded.
            return new
            {
                ok = failures.Count == 0,
                handle,
                written,
                rows,
                columns = cols,
                addedRows,
                addedColumns = addedCols,
                readBack,
                failures,
                rejected,
                hint = failures.Count == 0 ? null : "部分格子没写进去：看 failures；合并格只能写左上角那一格",
            };
        }
    }
}
