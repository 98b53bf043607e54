/*
 * Menu handlers of the 校核与工具 group whose jobs are done by code elsewhere in the program and
 * that had no [CadCommand] yet: the geometry engine self-test (GeometryEngineTests, also run as the
 * robustness test QTOGEOMTEST), the generic grip check and the simulated drag (Model3DGripOverrule), the clash check (SolidContactIndex),
 * generic modelling (CivilModelingCommands.Generic, in GeneralToolCommands.Model.cs) and the
 * door/window opening resync (Model3DOpeningBinder.ResyncAll). Each one only gathers input, calls that code and reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static partial class GeneralToolCommands
{
    /// <summary>几何引擎验证：逐个用例构造实体（默认放进模型空间）、执行检查，报告通过/失败/边界。</summary>
    [CadCommand("QTOGEOM")]
    public static void GeometryEngineCheck()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        var report = new TestReport();
        foreach (var c in GeometryEngineTests.All())
        {
            ProbeOutcome outcome;
            try
            {
                using var docLock = doc.LockDocument();
                using var tr = doc.Database.TransactionManager.StartTransaction();
                var solid = c.Build();
                if (!c.SkipAppend && solid != null)   // the null-input case builds nothing
                {
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                    space.AppendEntity(solid);
                    tr.AddNewlyCreatedDBObject(solid, true);
                }
                if (c.Run != null)
                    outcome = c.Run(solid);
                else
                {
                    // a replacement case carries a second builder in place of a check
                    var replacement = c.BuildReplacement();
                    outcome = replacement != null ? ProbeOutcome.Ok("替换实体已构造") : ProbeOutcome.Bad("替换实体构造失败");
                    replacement?.Dispose();
                }
                // the probe solids are not kept in the drawing
                tr.Abort();
            }
            catch (System.Exception ex)
            {
                outcome = ProbeOutcome.Bad(ex.GetType().Name + ": " + ex.Message);
            }
            report.Add(c, outcome);
            string mark = outcome.Pass ? "PASS" : string.IsNullOrEmpty(outcome.Boundary) ? "FAIL" : "EDGE";
            ed.WriteMessage($"\n[{mark}] {c.Group} · {c.Name}：期望 {c.Expect}；实测 {outcome.Actual}"
                            + (string.IsNullOrEmpty(outcome.Boundary) ? "" : "（边界：" + outcome.Boundary + "）"));
        }
        ed.WriteMessage($"\n几何引擎验证：{report.Rows.Count} 例，通过 {report.Passed}，失败 {report.Failed}，边界 {report.Boundaries}。");
    }

    /// <summary>几何鲁棒性测试：跑同一套几何引擎自测用例（含精度与失败路径两组）。</summary>
    [CadCommand("QTOGEOMTEST")]
    public static void GeometryRobustnessTest() => GeometryEngineCheck();

    /// <summary>通用夹点验证：注册夹点重定义，列出所选实体的通用夹点（六个面 + 中心）。</summary>
    [CadCommand("QTOGRIP")]
    public static void GenericGripCheck()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        if (!Model3DGripOverrule.EnsureRegistered())
        {
            ed.WriteMessage("\n夹点重定义注册失败：" + Model3DGripOverrule.LastError);
            return;
        }
        var id = PickSolid(ed, "\n选择三维实体: ");
        if (id.IsNull) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
        var grips = Model3DGripOverrule.BuildGenericGrips(entity);
        ed.WriteMessage($"\n{(Model3DGripOverrule.IsClaimed(entity) ? "已认领" : "未认领（无算量 XData）")}，通用夹点 {grips.Count} 个：");
        foreach (var g in grips)
            ed.WriteMessage($"\n  {g.GenericKind}  {Format(g.GripPoint)}  轴 {Format(g.GenericAxis)}  跨度 {g.GenericSpan:0.###}");
        tr.Commit();
    }

    /// <summary>真实拖动验证：取所选实体的一个通用夹点，按输入的偏移走一遍拖动与落图流程。</summary>
    [CadCommand("QTOGRIPREAL")]
    public static void RealDragCheck()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        Model3DGripOverrule.EnsureRegistered();
        var id = PickSolid(ed, "\n选择三维实体: ");
        if (id.IsNull) return;
        List<Model3DGrip> grips;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            grips = Model3DGripOverrule.BuildGenericGrips((Entity)tr.GetObject(id, OpenMode.ForRead));
            tr.Commit();
        }
        if (grips.Count == 0) { ed.WriteMessage("\n该实体没有通用夹点。"); return; }
        for (int i = 0; i < grips.Count; i++)
            ed.WriteMessage($"\n  {i + 1}. {grips[i].GenericKind} {Format(grips[i].GripPoint)}");
        var which = ed.GetInteger(new PromptIntegerOptions("\n拖动第几个夹点") { LowerLimit = 1, UpperLimit = grips.Count, DefaultValue = 1, UseDefaultValue = true });
        if (which.Status != PromptStatus.OK) return;
        var to = ed.GetPoint(new PromptPointOptions("\n拖到") { BasePoint = grips[which.Value - 1].GripPoint, UseBasePoint = true });
        if (to.Status != PromptStatus.OK) return;
        var grip = grips[which.Value - 1];
        ed.WriteMessage("\n" + Model3DGripOverrule.SimulateDrag(doc, id, grip, to.Value - grip.GripPoint));
    }

    /// <summary>碰撞检查：所选三维实体两两求接触与相交。</summary>
    [CadCommand("QTOCLASH")]
    public static void ClashCheck()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择要检查的三维实体: " },
            new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "3DSOLID") }));
        if (sel.Status != PromptStatus.OK) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var solids = sel.Value.GetObjectIds().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<Solid3d>().ToList();
        var result = SolidContactIndex.Solve(solids, new ContactSolveOptions { VerifyInterpenetration = true });
        ed.WriteMessage($"\n碰撞检查：{result.Solids} 个实体，检测 {result.TestedPairs} 对；贴合 {result.Touching} 对，相交 {result.Interpenetrating} 对。");
        foreach (var p in result.Pairs)
            ed.WriteMessage($"\n  {p.A.Handle} × {p.B.Handle}：{p.Kind}，接触面积 {p.Area:0.###}，穿透 {p.PenetrationDepth:0.###}");
        if (!string.IsNullOrEmpty(result.Note)) ed.WriteMessage("\n  " + result.Note);
        tr.Commit();
    }

    /// <summary>门窗洞同步：补平孤儿洞，逐樘重新开洞。</summary>
    [CadCommand("QTOSYNC")]
    public static void OpeningResync()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var warnings = Model3DOpeningBinder.ResyncAll(doc);
        doc.Editor.WriteMessage("\n门窗洞同步完成" + (warnings.Count == 0 ? "。" : $"，{warnings.Count} 条提示："));
        foreach (var w in warnings) doc.Editor.WriteMessage("\n  " + w);
    }

    private static ObjectId PickSolid(Editor ed, string message)
    {
        var opts = new PromptEntityOptions(message);
        opts.SetRejectMessage("\n只能选择三维实体。");
        opts.AddAllowedClass(typeof(Solid3d), false);
        var r = ed.GetEntity(opts);
        return r.Status == PromptStatus.OK ? r.ObjectId : ObjectId.Null;
    }

    private static string Format(Point3d p) => $"({p.X:0.###},{p.Y:0.###},{p.Z:0.###})";
    private static string Format(Vector3d v) => $"({v.X:0.###},{v.Y:0.###},{v.Z:0.###})";
}
