/*
 * Copies entities, found by handle in the active drawing, in a rectangular grid or around a centre
 * point, leaving the originals unchanged. Each original is cloned, moved or rotated by a transform
 * matrix, appended to the current space and registered with the transaction. Per-copy failures and
 * warnings go into a skipped list instead of stopping the run, and one commit at the end writes
 * all copies.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.McpServer;

/*
AutoCAD 阵列（-ARRAY）的 MCP 化：按行/列或绕圆心填充生成副本，
原件本身不变。
*/
public sealed partial class McpToolEngine
{
    /// <summary>
    /// kind selects the rect grid, and any other value takes the polar branch. colSpacing,
    /// rowSpacing, cols and rows serve the grid; centerX/centerY, baseX/baseY, fillAngle, count and
    /// rotateItems serve the polar pattern.
    /// </summary>
    private sealed class EntityArrayRequest
    {
        public List<string>? handles { get; set; }
        public string? kind { get; set; }
        public double colSpacing { get; set; }
        public double rowSpacing { get; set; }
        public int cols { get; set; }
        public int rows { get; set; }
        public double centerX { get; set; }
        public double centerY { get; set; }
        public double baseX { get; set; } = double.NaN;
        public double baseY { get; set; } = double.NaN;
        public double fillAngle { get; set; } = 360;
        public int count { get; set; }
        public bool rotateItems { get; set; } = true;
    }

    private static object ArrayEntities(EntityArrayRequest request)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var missing = new List<string>();
        var ids = ResolveHandleIds(db, request.handles!, missing);
        if (ids.Count == 0) return EditFail("not_found", "没有一个句柄可用", "missing: " + string.Join(",", missing));
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var created = new List<string>();
        var failed = new List<object>();
        var originCenter = new Point3d(request.centerX, request.centerY, 0);
        foreach (var id in ids)
        {
            // Handles that resolve to a non-entity object are reported and skipped; the rest of
            // the list is still processed.
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity o) { failed.Add(new { handle = id.Handle.ToString(), reason = "不是实体" }); continue; }
            if (request.kind == "rect")
            {
                // 方向型：保留原件自己的坐标，只沿传入方向画次序阵列。
                // 含锚点在内一共 cols*rows 项，(0,0) 就是原件自己，不再复制。
                for (var r = 0; r < request.rows; r++)
                {
                    for (var c = 0; c < request.cols; c++)
                    {
                        // The grid counts the original as cell (0,0), so cols = 3 and rows = 2
                        // give five copies at offsets (s,0), (2s,0), (0,t), (s,t), (2s,t), with s
                        // the column and t the row spacing.
                        if (r == 0 && c == 0) continue;
                        try
                        {
                            // Clone makes an in-memory copy; it gains a handle only after
                            // AppendEntity adds it to the database, which is why the handle is
                            // read last.
                            var cl = (Entity)o.Clone();
                            cl.TransformBy(Matrix3d.Displacement(new(c * request.colSpacing, r * request.rowSpacing, 0)));
                            space.AppendEntity(cl);
                            tr.AddNewlyCreatedDBObject(cl, true);
                            created.Add(cl.Handle.ToString());
                        }
                        catch (Exception ex) { failed.Add(new { handle = id.Handle.ToString(), reason = "克隆失败：" + ex.Message }); }
                    }
                }
            }
            else
            {
                var centre = originCenter;
                // 未给 base 时取包围盒中心：矩形/正多边形/完整圆这类对称实体，中心 = 图形中心，
                // 得到的就是 AutoCAD 在「指定阵列中心」后报的第一项；非对称实体应显式传 base。
                var basePoint = new Point3d(GeHasPoint(request.baseX, request.baseY) ? request.baseX : 0, GeHasPoint(request.baseX, request.baseY) ? request.baseY : 0, 0);
                var baseBbox = false;
                if (!GeHasPoint(request.baseX, request.baseY))
                {
                    // GeometricExtents throws for entities without extents; the base point then
                    // stays at the origin and baseBbox stays false, so no warning is added.
                    try
                    {
                        var e = o.GeometricExtents;
                        basePoint = new((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);
                        baseBbox = true;
                    }
                    catch { basePoint = Point3d.Origin; }
                }
                // Degrees per item converted to radians; copies run from i = 1 to count - 1
                // because item 0 is the original. fillAngle = 360 and count = 4 give copies at
                // 90°, 180° and 270°.
                var step = request.fillAngle / (Math.Abs(request.fillAngle) >= 360 ? request.count : request.count - 1) * Math.PI / 180;
                for (var i = 1; i < request.count; i++)
                {
                    var a = step * i;
                    try
                    {
                        var cl = (Entity)o.Clone();
                        // Rotating turns the copy together with its position; otherwise only the
                        // base point is swung about the centre and the copy is shifted by that
                        // same vector, so it keeps its original orientation.
                        if (request.rotateItems)
                        {
                            // 绕传入圆心转（与 AutoCAD 旋转项目(I)=是 一致）
                            cl.TransformBy(Matrix3d.Rotation(a, Vector3d.ZAxis, centre));
                        }
                        else
                        {
                            var rot = Matrix3d.Rotation(a, Vector3d.ZAxis, centre);
                            var newBase = basePoint.TransformBy(rot);
                            cl.TransformBy(Matrix3d.Displacement(newBase - basePoint));
                        }
                        space.AppendEntity(cl);
                        tr.AddNewlyCreatedDBObject(cl, true);
                        created.Add(cl.Handle.ToString());
                    }
                    catch (Exception ex) { failed.Add(new { handle = id.Handle.ToString(), reason = "克隆失败：" + ex.Message }); }
                }
                // This is a warning, not a failure: the copies already exist, but their placement
                // rests on the bounding-box base point.
                if (!request.rotateItems & baseBbox) failed.Add(new { handle = id.Handle.ToString(), reason = "rotateItems=false 且未给 baseX/baseY：基点取的是包围盒中心，倾斜对象会偏；要精确请显式传 baseX/baseY" });
            }
        }
        tr.Commit();
        return new
        {
            ok = true,
            kind = request.kind,
            created,
            createdCount = created.Count,
            originals = ids.Count,
            total = ids.Count + created.Count,
            associative = false,
            note = "副本是普通实体（非 AssociativeArray）；改原件不会带着副本动",
            polarNote = request.kind == "polar" ? "极轴：步进角 = fillAngle / (count - 1)，整圆时为 fillAngle / count（填充 180°/3 项 → 0°/90°/180°），与 -ARRAY 一致" : null,
            skipped = failed,
        };
    }

}
