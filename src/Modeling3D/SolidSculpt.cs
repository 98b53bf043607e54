/*
 * Changes the geometry of a Solid3d in place and reports the outcome in a SculptResult. Each
 * operation first passes EnsureWritable and reads the volume when it can. It then calls one ACIS
 * face method or a whole-body transform, and any exception becomes Ok=false with an Error text
 * rather than propagating. ResizeAlong measures the span with SolidProbe, picks faces on each side
 * and hands each shift to MoveFaceCore. MoveTo and SetBaseElevation turn the solid's position into
 * a displacement for MoveBy. ReplaceInPlace works from an ObjectId inside its own transaction
 * instead of on an already open solid.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>一次雕塑的结果。Ok=false 时 Error 说明为什么没改。</summary>
public sealed class SculptResult
{
    /// <summary>用了哪种手术：TransformFaces / OffsetFaces / ExtrudeFaces / TransformBy / HandOverTo。</summary>
    public string Method { get; set; } = "None";

    /// <summary>
    /// True only after the underlying call returned without throwing; a no-op that reports Method
    /// "None" also counts as success.
    /// </summary>
    public bool Ok { get; set; }

    public string? Error { get; set; }

    /// <summary>手术前体积（m³）。完全没读到时为 0。</summary>
    public double VolumeBefore { get; set; }

    /// <summary>手术后体积（m³）。Ok=false 或完全没读到时为 0。</summary>
    public double VolumeAfter { get; set; }

    /// <summary>手术后跨度（在目标方向上两面的距离）。</summary>
    public double SpanAfter { get; set; }

    public override string ToString()
    {
        // Failures show only the method and error. Volumes are rounded to whole units, so 8.4
        // prints as 8, and the span part appears only when SpanAfter is positive.
        if (!this.Ok) return $"[失败/{this.Method}] {this.Error}";
        var span = this.SpanAfter > 0 ? $"，跨度 {this.SpanAfter:F1}" : "";
        return $"[{this.Method}] 体积 {this.VolumeBefore:F0} → {this.VolumeAfter:F0}{span}";
    }
}

/// <summary>
/// 在不改类型（still a Solid3d）的前提下修改三维实体的几何。
///
/// 三种手术各有边界：
///   TransformFaces —— 一次只动同一个平面上的面。对矩形体来说就是一次只能动一个方向：
///                     伸长、挪开、换标高。
///                     ★ 改面后体积可能显示为 0（布尔的中间结果经常是非法实体）。
///                       体积可读不代表变换错了，业务校验以字段长宽高为准，不要靠体积判死。
///   OffsetFaces    —— 同一平面上几个面一起压/顶。挤压/顶升这类。
///   ExtrudeFaces   —— 只认平面。把一个面拉出体外、往壳上长东西（盖板、走廊、桥）。
///
/// 改几何之前实体必须以写模式打开；只读打开时改几何会让进程直接崩溃。
/// </summary>
public static class SolidSculpt
{
    /// <summary>改之前先确认目标实体没有"读模式"前科 —— 写入前拒绝读。</summary>
    private static bool EnsureWritable(Solid3d solid, SculptResult result)
    {
        // Checks run in order and stop at the first failure, so Error always names a single cause;
        // on false the caller returns the result as it stands.
        if (solid == null)
        {
            result.Error = "实体为空";
            return false;
        }
        if (solid.ObjectId.IsNull)
        {
            result.Error = "实体未驻留数据库（新建的 Solid3d 要先 AppendEntity + AddNewlyCreatedDBObject）";
            return false;
        }
        if (solid.IsErased)
        {
            result.Error = "实体已被删除";
            return false;
        }
        // IsWriteEnabled is false for an object opened ForRead, which is the case the class
        // comment says ends the process instead of throwing.
        if (!solid.IsWriteEnabled)
        {
            result.Error = "实体没有以写模式打开 —— 事务里请用 OpenMode.ForWrite 取对象。"
                         + "只读打开时改几何会让 ACIS 直接崩进程，不是抛异常";
            return false;
        }
        return true;
    }

    /// <summary>
    /// 让目标实体在 <paramref name="axis"/> 方向上的跨度变为 <paramref name="target"/>。
    ///
    /// 原理：沿 axis 方向找到两个平行平面（正方向最外的面 + 负方向最外的面），
    /// 把其中一面（或两面）整体位移，使两面间距达到目标值。与类型无关，
    /// 改的是几何不是类型 —— 实体仍是 Solid3d，Xdata / 图层 / OBB 都不受影响。
    ///
    /// 限制：TransformFaces 一次只能动一个面所在的平面。所以"改宽度"= 在 X 方向上
    /// 保证两个平行平面的间距。如果目标体有内凹轮廓、斜面，或者 axis 不与任何一对
    /// 平行平面对齐，会报错。
    /// </summary>
    public static SculptResult ResizeAlong(
        Solid3d solid,
        Vector3d axis,
        double target,
        SculptAnchor anchor = SculptAnchor.Min,
        bool multiFace = false,
        bool outerOnly = false)
    {
        var result = new SculptResult { Method = multiFace ? "TransformFaces(多面)" : "TransformFaces" };

        if (!EnsureWritable(solid, result)) return result;

        if (target <= 0)
        {
            result.Error = "目标尺寸必须为正";
            return result;
        }
        var n = axis;
        // Only the direction of axis matters: it is normalised so that n * d below shifts a face
        // exactly d units, whatever length the caller's vector had.
        if (n.Length < 1e-9)
        {
            result.Error = "方向向量为零";
            return result;
        }
        n = n.GetNormal();

        // Volume reads are best effort: if the read throws, VolumeBefore stays 0 and the resize
        // still goes ahead.
        try { result.VolumeBefore = solid.MassProperties.Volume; } catch { }

        var faces = SolidProbe.ReadFaces(solid);
        var span = SolidProbe.SpanAlong(faces, n);
        // A span at or below 1e-9 means SolidProbe found no usable pair of opposite faces along n,
        // so nothing is moved.
        if (span <= 1e-9)
        {
            result.Error = "该方向上找不到可用的平行平面";
            return result;
        }

        // Example: span 3000 and target 3600 give delta 600; target 2400 gives -600, so the moved
        // face travels back toward the fixed side.
        var delta = target - span;                 // 需要整体拉长（正）或缩短（负）的量
        // Within 1e-9 the solid already has the target size, so success is reported without
        // calling TransformFaces and both volumes are equal.
        if (Math.Abs(delta) < 1e-9)
        {
            result.Ok = true;
            result.Method = "None";                // 没动 —— 不算用了 TransformFaces
            result.VolumeAfter = result.VolumeBefore;
            result.SpanAfter = span;
            return result;
        }

        // multiFace=false：宽度拉伸语义，单面 anchor（向 +n 拉 / 向 -n 拉 / 向两侧各拉半）
        // multiFace=true ：位置平移语义，anchor 仍生效（Min=把整体搬到目标坐标 / Max=搬到末端贴目标 / Center=居中到目标）
        var posFaces = multiFace
            ? (outerOnly ? SolidProbe.OutermostFaces(faces, n, span, 2.0) : SolidProbe.PickFaces(faces, n, 2.0))
            : (SolidProbe.PickFace(faces, n, 2.0) is { } p ? new[] { p } : Array.Empty<SolidFaceRef>());
        // Zero - n reverses the direction to collect the faces on the opposite side. Single-face
        // mode wraps the one picked face, or nothing, in an array so both modes feed the same
        // switch.
        var negFaces = multiFace
            ? (outerOnly ? SolidProbe.OutermostFaces(faces, Vector3d.Zero - n, span, 2.0) : SolidProbe.PickFaces(faces, Vector3d.Zero - n, 2.0))
            : (SolidProbe.PickFace(faces, Vector3d.Zero - n, 2.0) is { } nn ? new[] { nn } : Array.Empty<SolidFaceRef>());

        var moves = new List<(SolidFaceRef Face, double Dist)>();
        switch (anchor)
        {
            // Max keeps the +n side fixed. With delta 600 each -n face gets n * -600, which moves
            // it 600 outward along -n, so the span still grows by 600.
            case SculptAnchor.Max:
                if (negFaces.Count == 0)
                {
                    result.Error = "负方向找不到平面";
                    return result;
                }
                foreach (var f in negFaces) moves.Add((f, -delta));
                break;

            // Center splits the change: delta 600 moves the +n faces 300 along n and the -n faces
            // 300 along -n, so the midpoint stays put. Faces must exist on both sides.
            case SculptAnchor.Center:
            {
                if (posFaces.Count == 0 || negFaces.Count == 0)
                {
                    result.Error = "两侧平面不全，无法居中扩张";
                    return result;
                }
                foreach (var f in posFaces) moves.Add((f, +delta / 2));
                foreach (var f in negFaces) moves.Add((f, -delta / 2));
                break;
            }

            // Min, and any unlisted anchor value, keeps the -n side fixed and shifts only the +n
            // faces by the full delta.
            case SculptAnchor.Min:
            default:
                if (posFaces.Count == 0)
                {
                    result.Error = "正方向找不到平面";
                    return result;
                }
                foreach (var f in posFaces) moves.Add((f, delta));
                break;
        }

        // Moves run in list order through MoveFaceCore. The first failure ends the loop, and its
        // error is returned with Method reset to plain TransformFaces.
        foreach (var (f, d) in moves)
        {
            var r = MoveFaceCore(solid, f, n * d);
            if (!r.Ok)
            {
                result.Error = r.Error;
                result.Method = "TransformFaces";
                return result;
            }
        }

        result.Ok = true;
        try { result.VolumeAfter = solid.MassProperties.Volume; } catch { }
        // SpanAfter is measured again from freshly read faces, not assumed equal to target, so it
        // shows what the geometry actually became.
        result.SpanAfter = SolidProbe.SpanAlong(SolidProbe.ReadFaces(solid), n);
        return result;
    }

    /// <summary>
    /// 把实体平移到目标坐标（TransformBy 平移矩阵）。不改类型、不改形状。
    ///
    /// anchor=Min：实体自身的最小角落搬到目标坐标（即"放到这个角"，最常用）
    /// anchor=Center：实体包围盒中心搬到目标坐标
    /// anchor=Max：实体包围盒最大角落搬到目标坐标
    ///
    /// 比 MoveFaceCore 简单 —— 整体刚体变换不触发 ACIS 脏化，体积前后一致。
    /// 业务上"用 X+width/Y+depth 推算新位置"等价于"把实体 min 角搬到目标点"，
    /// 因此写 SetX/SetY 的场景统一改用此方法。
    /// </summary>
    public static SculptResult MoveTo(Solid3d solid, Point3d target, PositionAnchor anchor = PositionAnchor.Min)
    {
        var result = new SculptResult { Method = "TransformBy" };
        if (!EnsureWritable(solid, result)) return result;
        if (solid == null) { result.Error = "实体为空"; return result; }

        // The anchor decides which point of SolidProbe's position box is compared with target.
        var pos = SolidProbe.GetPosition(solid);
        var current = anchor switch
        {
            PositionAnchor.Center => pos.Center,
            PositionAnchor.Max => pos.Max,
            _ => pos.Min,
        };
        // Example: with anchor Min, Min at (10,20,0) and target (100,20,0), delta is (90,0,0), and
        // MoveBy shifts the whole solid by that vector.
        var delta = target - current;
        // Below 1e-12 no transform is issued: the result is Ok with Method "None", and both
        // volumes stay at 0.
        if (delta.Length < 1e-12)
        {
            // 已经在目标位置 → no-op，但保持语义一致
            result.Ok = true;
            result.Method = "None";
            return result;
        }
        return MoveBy(solid, delta);
    }

    /// <summary>沿向量平移实体（整体 TransformBy，这是最直接的"移动"）。</summary>
    public static SculptResult MoveBy(Solid3d solid, Vector3d delta)
    {
        var result = new SculptResult { Method = "TransformBy" };
        if (!EnsureWritable(solid, result)) return result;
        if (solid == null)
        {
            result.Error = "实体为空";
            return result;
        }

        try
        {
            result.VolumeBefore = solid.MassProperties.Volume;
        }
        catch { }

        try
        {
            // A displacement is a rigid move, so the volume read afterward should match the one
            // before. If TransformBy throws, Ok stays false and VolumeAfter stays 0.
            solid.TransformBy(Matrix3d.Displacement(delta));
            result.Ok = true;
            try { result.VolumeAfter = solid.MassProperties.Volume; } catch { }
        }
        catch (System.Exception ex)
        {
            result.Error = "TransformBy 失败：" + ex.Message;
        }
        return result;
    }

    /// <summary>把实体底部（包围盒最低面）调整到指定标高。</summary>
    public static SculptResult SetBaseElevation(Solid3d solid, double z)
    {
        // Only null is checked here; write access is checked later, inside MoveTo.
        if (solid == null) return new SculptResult { Ok = false, Error = "实体为空", Method = "TransformBy" };

        // Example: box Min at (5,5,-300) and z = 0 keep X and Y and give target (5,5,0), so the
        // solid rises by 300 without moving in plan.
        var pos = SolidProbe.GetPosition(solid);
        // 用 anchor=Min：整体把 min 角搬到目标坐标 → 底标高就是目标 z
        return MoveTo(solid, new Point3d(pos.Min.X, pos.Min.Y, z), PositionAnchor.Min);
    }

    /// <summary>
    /// TransformFaces 的核心一步：把某个面整体平移。
    ///
    /// ★ 可能会把体积算成 0。高度类字段不能靠读体积支撑 —— 参见类注释。
    /// </summary>
    public static SculptResult MoveFaceCore(Solid3d solid, SolidFaceRef face, Vector3d delta)
    {
        var result = new SculptResult { Method = "TransformFaces" };
        if (!EnsureWritable(solid, result)) return result;
        if (solid == null || face == null)
        {
            result.Error = "实体或面为空";
            return result;
        }

        try
        {
            // Only this one face id is displaced by delta. No volume is read here, so both volume
            // fields stay 0 and ResizeAlong takes its own readings.
            solid.TransformFaces(new[] { face.Id }, Matrix3d.Displacement(delta));
            result.Ok = true;
        }
        catch (System.Exception ex)
        {
            result.Error = "TransformFaces 失败：" + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// 把一个面整体压入或顶起 distance。不改类型。
    /// 正数把面往面的法线方向（外法线）推出去；负数收进去。
    /// </summary>
    public static SculptResult OffsetFace(Solid3d solid, SolidFaceRef face, double distance)
    {
        var result = new SculptResult { Method = "OffsetFaces" };
        if (!EnsureWritable(solid, result)) return result;
        if (solid == null || face == null)
        {
            result.Error = "实体或面为空";
            return result;
        }

        try { result.VolumeBefore = solid.MassProperties.Volume; } catch { }
        try
        {
            // distance goes straight to OffsetFaces. The volumes read before and after let the
            // caller compare the two, and a failed call leaves VolumeAfter at 0.
            solid.OffsetFaces(new[] { face.Id }, distance);
            result.Ok = true;
            try { result.VolumeAfter = solid.MassProperties.Volume; } catch { }
        }
        catch (System.Exception ex)
        {
            result.Error = "OffsetFaces 失败：" + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// 把一个平面往外拉出体外、长出一个外挑体量。顶棚站、盖板站的首选手术。
    ///
    /// ExtrudeFaces 直接从原面出发做纯法向拉伸，能在结构体上外挑部件；
    /// 同样能给机房站造"屋顶附加盖层"、给桥站造走廊梁等。
    ///
    /// 仅支持平面（face.IsPlanar）。
    /// </summary>
    public static SculptResult ExtrudeFace(Solid3d solid, SolidFaceRef face, double height, double taper = 0)
    {
        var result = new SculptResult { Method = "ExtrudeFaces" };
        if (!EnsureWritable(solid, result)) return result;
        if (solid == null || face == null)
        {
            result.Error = "实体或面为空";
            return result;
        }
        // A non-planar face is refused before the solid is touched, and face.Kind goes into the
        // message so the caller sees which face was picked.
        if (!face.IsPlanar)
        {
            result.Error = "ExtrudeFaces 要求平面，当前面是 " + face.Kind;
            return result;
        }

        try { result.VolumeBefore = solid.MassProperties.Volume; } catch { }
        try
        {
            // height and taper pass through unchanged; the default taper of 0 gives straight sides
            // along the face normal.
            solid.ExtrudeFaces(new[] { face.Id }, height, taper);
            result.Ok = true;
            try { result.VolumeAfter = solid.MassProperties.Volume; } catch { }
        }
        catch (System.Exception ex)
        {
            result.Error = "ExtrudeFaces 失败：" + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// 用 HandOverTo 把 <paramref name="replacement"/> 注入原对象的 ObjectId 槽位，
    /// 绕开 OffsetFaces / ExtrudeFaces 失败的场景。
    ///
    /// replacement 由调用方构造（典型是克隆原实体后改 Z），不得已驻留数据库。
    /// </summary>
    public static SculptResult ReplaceInPlace(Database db, ObjectId targetId, Solid3d replacement)
    {
        var result = new SculptResult { Method = "HandOverTo" };
        // 入参 replacement 如果已入库就必须以写模式打开；如果是新建未入库的就跳过这块
        if (replacement != null && !replacement.IsWriteEnabled)
        {
            var maybe = replacement.ObjectId;
            if (!maybe.IsNull)
            {
                result.Error = "替换实体已入库但没有写模式，请用 OpenMode.ForWrite 取它";
                return result;
            }
        }
        if (db == null) { result.Error = "数据库为空"; return result; }
        if (replacement == null) { result.Error = "替换体为空"; return result; }
        // HandOverTo needs a replacement that is in no database yet, because it takes over
        // targetId instead of receiving an id of its own.
        if (replacement.ObjectId != ObjectId.Null)
        {
            result.Error = "替换体已驻留数据库，不能用于 HandOverTo";
            return result;
        }

        Solid3d? target = null;
        try
        {
            // An open/close transaction opens the target ForWrite for this swap only and commits
            // on its own.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                target = tr.GetObject(targetId, OpenMode.ForWrite) as Solid3d;
                if (target == null) { result.Error = "目标不是三维实体"; return result; }

                try { result.VolumeBefore = target.MassProperties.Volume; } catch { }

                // The two true flags carry the target's Xdata and extension dictionary over to the
                // replacement. targetId then refers to replacement, which must be added to the
                // transaction before Commit.
                target.HandOverTo(replacement, true, true);
                tr.AddNewlyCreatedDBObject(replacement, true);
                tr.Commit();
            }
            result.Ok = true;
            // VolumeAfter is read from replacement, since it now owns the id that target held.
            try { result.VolumeAfter = replacement.MassProperties.Volume; } catch { }
        }
        catch (System.Exception ex)
        {
            result.Error = "HandOverTo 失败：" + ex.Message;
        }
        finally
        {
            try { target?.Dispose(); } catch { }
        }
        return result;
    }
}
