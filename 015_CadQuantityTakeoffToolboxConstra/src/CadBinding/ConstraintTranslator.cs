/*
 * Applies a constraint plan to a drawing through AutoCAD's associative framework and reports what
 * succeeded. Translate resolves aliases first, then in one transaction finds or creates the
 * network's 2D constraint group and adds each non-coincidence constraint with its subentity paths,
 * while point coincidences are only measured and queued. After that commit, each queued
 * coincidence goes to the native bridge as group and entity handle strings plus coordinates, and a
 * second transaction evaluates the network with the no-op callback. Most failures are caught per
 * statement and collected in the report instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.ConstraintEngine.IR;

namespace CadQuantityTakeoffToolbox.ConstraintEngine.CadBinding;

/// <summary>
/// 将约束计划转换为 AutoCAD Assoc API 调用。
///
/// 流程:
///   1. AssocManager.Initialize()
///   2. 找/建 AssocNetwork (key "ACAD_ASSOCNETWORK")
///   3. 找/建 Assoc2dConstraintGroup → AddGeometricalConstraint × N
///      （PointCoincidence 收集后经原生桥加入同一组）
///   4. network.Evaluate(callback)
/// </summary>
public class TranslateReport
{
    /// <summary>
    /// Starts true and is cleared by statement and native failures; initialization, diagnostic and
    /// evaluation messages go to Errors without clearing it, so Errors can be non-empty while Ok is
    /// still true.
    /// </summary>
    public bool Ok { get; set; } = true;
    public List<string> Errors { get; set; } = new();
    public List<string> Applied { get; set; } = new();
}

/// <summary>
/// Snapshot of one coincidence taken inside the first transaction, so the native call after the
/// commit needs only strings and coordinates.
/// </summary>
internal class PendingCoincidence
{
    public string AnchorHandle { get; set; }
    public string MoveHandle { get; set; }
    public Point3d AnchorPt { get; set; }
    public Point3d MovePt { get; set; }
}

public static class ConstraintTranslator
{
    const string AssocNetworkKey = "ACAD_ASSOCNETWORK";

    public static TranslateReport Translate(
        ConstraintPlan plan,
        Database db,
        IDictionary<string, ObjectId> aliasMap)
    {
        var report = new TranslateReport();

        // Runs outside any try block: an unresolvable alias or bad handle throws out of Translate
        // before anything is written.
        var resolved = ConstraintResolver.Resolve(plan, db, aliasMap);

        var pendingCoincidences = new List<PendingCoincidence>();
        string groupHandle = null;

        // An initialization failure is logged but leaves Ok unchanged, and the run continues.
        try { AssocManager.Initialize(); }
        catch (Exception ex) { report.Errors.Add($"AssocManager.Initialize: {ex.Message}"); }

        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The true argument creates the network under this key if the database has none.
            var netId = AssocNetwork.GetInstanceFromDatabase(db, true, AssocNetworkKey);
            var net = (AssocNetwork)tr.GetObject(netId, OpenMode.ForWrite);
            var groupId = FindOrCreateGroup(tr, net, db);
            // Captured as text inside the transaction so the native calls after the commit can
            // name the same group.
            groupHandle = groupId.Handle.ToString();

            var group = (Assoc2dConstraintGroup)tr.GetObject(groupId, OpenMode.ForWrite);

            foreach (var st in resolved)
            {
                try
                {
                    // Coincidences skip AddGeometricalConstraint here; only their points are read,
                    // and the constraint is created later through the native bridge.
                    if (st.Type == ConstraintType.PointCoincidence)
                    {
                        if (st.ResolvedEntities.Count < 2)
                        {
                            report.Errors.Add("PointCoincidence: 需要至少 2 个实体");
                            report.Ok = false;
                            continue;
                        }
                        // The first entity moves and the second is the anchor; entities past the
                        // second are ignored. Example: [A.EndPoint, B.StartPoint] queues A's end
                        // point as MovePt and B's start point as AnchorPt.
                        var moveEntity = st.ResolvedEntities[0];
                        var anchorEntity = st.ResolvedEntities[1];
                        Point3d anchorPt, movePt;
                        try
                        {
                            // A failure reading either point drops only this statement.
                            anchorPt = GetReferencePoint(tr, anchorEntity.ObjectId, anchorEntity.Role);
                            movePt = GetReferencePoint(tr, moveEntity.ObjectId, moveEntity.Role);
                        }
                        catch (Exception ex) { report.Errors.Add($"PointCoincidence 读几何: {ex.Message}"); report.Ok = false; continue; }

                        pendingCoincidences.Add(new PendingCoincidence
                        {
                            AnchorHandle = anchorEntity.ObjectId.Handle.ToString(),
                            MoveHandle = moveEntity.ObjectId.Handle.ToString(),
                            AnchorPt = anchorPt,
                            MovePt = movePt,
                        });
                        continue;
                    }

                    // paths[i] matches entity i, so the plan's entity order is the order passed to
                    // AddGeometricalConstraint.
                    var paths = new FullSubentityPath[st.ResolvedEntities.Count];
                    for (int i = 0; i < st.ResolvedEntities.Count; i++)
                    {
                        var re = st.ResolvedEntities[i];
                        paths[i] = BuildSubentityPath(re.ObjectId, re.Role);
                        // Each geometry is registered in the group before the constraint is added;
                        // only a runtime exception with ErrorStatus 260 is ignored, and any other
                        // failure falls to the outer catch and fails the whole statement.
                        try { group.AddConstrainedGeometry(paths[i]); }
                        catch (Autodesk.AutoCAD.Runtime.Exception ae) when ((int)ae.ErrorStatus == 260)
                        {
                        }
                    }

                    // Types MapType cannot map throw here and are reported under the statement's
                    // type.
                    group.AddGeometricalConstraint(MapType(st.Type), paths);
                    report.Applied.Add($"{st.Type}");
                }
                catch (System.Exception ex)
                {
                    // A failed statement is logged and the loop goes on, so statements already
                    // added still commit with the transaction.
                    report.Ok = false;
                    report.Errors.Add($"{st.Type}: {ex.Message}");
                }
            }

            // Commits every constraint added above before any native call runs.
            tr.Commit();
        }

        // Each queued coincidence is sent on its own; a bridge exception or non-zero status fails
        // only that entry.
        foreach (var pc in pendingCoincidences)
        {
            int es;
            try
            {
                // Anchor values come before move values in both the handle and the coordinate
                // arguments.
                es = NativeBridge.CadQuantityTakeoffToolboxCreateCoincidentInGroup(
                    groupHandle, pc.AnchorHandle, pc.MoveHandle,
                    pc.AnchorPt.X, pc.AnchorPt.Y, pc.AnchorPt.Z,
                    pc.MovePt.X, pc.MovePt.Y, pc.MovePt.Z);
            }
            catch (Exception ex) { report.Errors.Add($"PointCoincidence 原生桥: {ex.Message}"); report.Ok = false; continue; }

            // Both default to 0 and stay 0 if either query throws, since the empty catch swallows
            // it.
            int vcPath = 0; int diagCode = 0;
            try
            {
                // Queried right after each create call, before the next coincidence is sent.
                vcPath = NativeBridge.CadQuantityTakeoffToolboxGetLastCoincidentPath();
                diagCode = NativeBridge.CadQuantityTakeoffToolboxGetLastCoincidentDiag();
            }
            catch { }

            // Status 0 counts as success; path code 2 tags the applied entry with "(Dist0)", and a
            // non-zero diagnostic is logged without clearing Ok.
            if (es == 0)
            {
                report.Applied.Add(vcPath == 2 ? $"{ConstraintType.PointCoincidence}(Dist0)" : $"{ConstraintType.PointCoincidence}");
                if (diagCode != 0) report.Errors.Add($"PointCoincidence 诊断={diagCode}(非致命)");
            }
            else
            {
                report.Errors.Add($"PointCoincidence 原生 es={es} diag={diagCode} path={vcPath}");
                report.Ok = false;
            }
        }

        // Evaluation runs in a fresh transaction once all managed and native constraints exist,
        // reopening the network by the same key; a failure here is logged but leaves Ok unchanged.
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var netId = AssocNetwork.GetInstanceFromDatabase(db, true, AssocNetworkKey);
            var net = (AssocNetwork)tr.GetObject(netId, OpenMode.ForWrite);
            net.Evaluate(new ConstraintEvalCallback());
            tr.Commit();
        }
        catch (System.Exception ex)
        {
            report.Errors.Add($"network evaluate: {ex.Message}");
        }

        return report;
    }

    // ---------------------------
    // AssocNetwork / Group
    // ---------------------------
    private static ObjectId FindOrCreateGroup(
        Transaction tr,
        AssocNetwork net,
        Database db)
    {
        // Any exception during the scan is swallowed and a new group is created below.
        try
        {
            // Returns the first constraint group among the network's actions, so a later call
            // reuses it instead of adding another.
            var actions = net.GetActions;
            if (actions != null)
            {
                foreach (ObjectId id in actions)
                {
                    if (id.IsNull) continue;
                    // Opened read-only with erased objects excluded; objects of other types are
                    // skipped.
                    var obj = tr.GetObject(id, OpenMode.ForRead, false, false);
                    if (obj is Assoc2dConstraintGroup)
                    {
                        obj.Dispose();
                        return id;
                    }
                    obj.Dispose();
                }
            }
        }
        catch { }

        // A new group lies in the XY plane through the origin.
        var group = new Assoc2dConstraintGroup(new Plane(Point3d.Origin, Vector3d.ZAxis));
        // Added to the database first because AddAction needs its ObjectId, then registered with
        // the transaction so the commit keeps it.
        db.AddDBObject(group);
        ObjectId groupId = group.ObjectId;
        net.AddAction(groupId, true);
        tr.AddNewlyCreatedDBObject(group, true);
        return groupId;
    }

    // ---------------------------
    // 点坐标读取（从 ObjectId 提取参考点）
    // ---------------------------
    private static Point3d GetReferencePoint(
        Transaction tr,
        ObjectId id,
        SubentityRole role)
    {
        // Line is tested before the general Curve branch, so a line with any role other than
        // EndPoint yields its start point, never the extents centre.
        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
        if (entity is Line line)
        {
            switch (role)
            {
                case SubentityRole.StartPoint:
                    return line.StartPoint;
                case SubentityRole.EndPoint:
                    return line.EndPoint;
                default:
                    return line.StartPoint;
            }
        }

        // Other curves use their start or end only for those two roles; Whole, Center and MidPoint
        // fall through to the extents.
        if (entity is Curve curve)
        {
            if (role == SubentityRole.StartPoint) return curve.StartPoint;
            if (role == SubentityRole.EndPoint) return curve.EndPoint;
        }

        // 其他几何体：用包围盒中心作为约束参考点
        var ext = entity.GeometricExtents;
        // Centre of the geometric extents, e.g. extents from (0,0,0) to (4,2,0) give (2,1,0).
        return new Point3d(
            (ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
            (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
            (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0);
    }

    // ---------------------------
    // Subentity path 构建
    // ---------------------------
    private static FullSubentityPath BuildSubentityPath(
        ObjectId id,
        SubentityRole role)
    {
        SubentityId subId;
        // StartPoint and EndPoint become vertex ids 1 and 2; every other role, Center and MidPoint
        // included, becomes edge id 1.
        switch (role)
        {
            case SubentityRole.StartPoint:
                subId = new SubentityId(SubentityType.Vertex, (IntPtr)1);
                break;
            case SubentityRole.EndPoint:
                subId = new SubentityId(SubentityType.Vertex, (IntPtr)2);
                break;
            default:
                subId = new SubentityId(SubentityType.Edge, (IntPtr)1);
                break;
        }

        // The path holds the entity alone, with no containing block references.
        return new FullSubentityPath(new[] { id }, subId);
    }

    // ---------------------------
    // 约束类型映射
    // ---------------------------
    private static GeometricalConstraint.ConstraintType MapType(ConstraintType text)
    {
        // Any type not listed, such as Unknown or EqualCurvature, reaches default and throws,
        // which Translate records as a failed statement.
        switch (text)
        {
            case ConstraintType.PointCoincidence:
                return GeometricalConstraint.ConstraintType.Coincident;
            case ConstraintType.Collinear:
                return GeometricalConstraint.ConstraintType.Colinear;
            case ConstraintType.Concentric:
                return GeometricalConstraint.ConstraintType.Concentric;
            case ConstraintType.Fixed:
                return GeometricalConstraint.ConstraintType.Fix;
            case ConstraintType.Horizontal:
                return GeometricalConstraint.ConstraintType.Horizontal;
            case ConstraintType.Parallel:
                return GeometricalConstraint.ConstraintType.Parallel;
            case ConstraintType.Perpendicular:
                return GeometricalConstraint.ConstraintType.Perpendicular;
            case ConstraintType.Tangent:
                return GeometricalConstraint.ConstraintType.Tangent;
            case ConstraintType.Vertical:
                return GeometricalConstraint.ConstraintType.Vertical;
            case ConstraintType.EqualLength:
                return GeometricalConstraint.ConstraintType.EqualLength;
            case ConstraintType.EqualRadius:
                return GeometricalConstraint.ConstraintType.EqualRadius;
            case ConstraintType.Symmetric:
                return GeometricalConstraint.ConstraintType.Symmetric;
            case ConstraintType.Midpoint:
                throw new NotSupportedException($"CAD 中点约束需专用 Assoc2dConstraintGroup 方法(非 ConstraintType 枚举),暂未实现: {text}");
            default:
                throw new NotSupportedException($"约束类型暂未映射到 CAD: {text}");
        }
    }
}

/// <summary>
/// Point Coincidence 原生 C++ 桥入口。
/// </summary>
internal static class NativeBridge
{
    /// <summary>
    /// Every imported function below loads from this one library.
    /// </summary>
    const string DllName = "CadQuantityTakeoffToolboxNativeAssocBridge.dll";

    [System.Runtime.InteropServices.DllImport(DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int CadQuantityTakeoffToolboxCreateCoincident(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string handle1,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string handle2,
        double x1, double y1, double z1,
        double x2, double y2, double z2);
    /// <summary>
    /// Strings are passed as UTF-16 pointers with cdecl; Translate treats a returned 0 as success
    /// and any other value as failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int CadQuantityTakeoffToolboxCreateCoincidentInGroup(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string groupHandle,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string handle1,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string handle2,
        double x1, double y1, double z1,
        double x2, double y2, double z2);
    /// <summary>
    /// Take no arguments; Translate reads both after each coincidence call to build the applied
    /// label and error text.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public static extern int CadQuantityTakeoffToolboxGetLastCoincidentPath();
    [System.Runtime.InteropServices.DllImport(DllName, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public static extern int CadQuantityTakeoffToolboxGetLastCoincidentDiag();
}
