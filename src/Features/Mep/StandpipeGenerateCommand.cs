/*
 * 批量立管（PLG）：在一串点位（柱位）上各生成一根竖直管道构件，起点在管底标高、终点在管顶标高；
 * 标高、外径、规格、系统一次问齐（记住上次的值），编号 = 系统代号 + L + 序号（如 JL1）。
 * 立管按管道构件写入（XData CADQTO_MEP），系统识别 / 拓扑 / 系统图据此认出立管。
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// Collects plan points, then asks once for bottom and top elevation, outer diameter, specification
/// and system, each defaulting to the value kept in static fields from the previous run. For each
/// point it builds a vertical pipe component at that X,Y, running from the bottom elevation to the
/// top elevation. The components are numbered with the system's code plus "L" and a 1-based index,
/// written one at a time, and their scaled axis lengths are summed for the final report.
/// </summary>
internal static class StandpipeGenerateCommand
{
    private const string Prefix = "[安装] ";

    /// <summary>上次输入的值（图纸单位 mm），下次作为缺省。</summary>
    private static double _bottom = 0, _top = 3000, _diameter = 114;
    private static string _specification = "DN100", _system = "给水";

    public static void Run()
    {
        Model3DCommandHelpers.Run(null, Prefix, "批量立管", (doc, ed) =>
        {
            // 第一个点必须给；之后回车结束，取消则整条命令作废（什么都不写）。
            var points = new List<Point3d> { Model3DCommandHelpers.PPoint(ed, Prefix, "第 1 根立管位置: ") };
            while (true)
            {
                // AllowNone lets Enter return PromptStatus.None, which ends the list; every point
                // entered so far is kept.
                var next = ed.GetPoint(new PromptPointOptions($"\n{Prefix}第 {points.Count + 1} 根立管位置 <回车结束>: ") { AllowNone = true });
                if (next.Status == PromptStatus.None) break;
                // Cancelling throws before anything is written, because all writes happen only
                // after every prompt.
                if (next.Status != PromptStatus.OK) throw new Model3DCancelException();
                points.Add(next.Value);
            }

            // Each answer is stored at once, so it becomes the next default even when the
            // zero-length check below stops the command.
            _bottom = Model3DCommandHelpers.PNum(ed, Prefix, "管底标高 <{0}>: ", _bottom);
            _top = Model3DCommandHelpers.PNum(ed, Prefix, "管顶标高 <{0}>: ", _top);
            // Only equal elevations are rejected, so a top below the bottom still gives a pipe
            // that runs downward.
            if (Math.Abs(_top - _bottom) < 1e-6)
            {
                ed.WriteMessage($"\n{Prefix}管顶标高与管底标高相同，立管长度为 0，未生成");
                return;
            }
            _diameter = Model3DCommandHelpers.PNum(ed, Prefix, "管外径 <{0}>: ", _diameter);
            _specification = Model3DCommandHelpers.PStr(ed, Prefix, $"规格 <{_specification}>: ", _specification);
            _system = Model3DCommandHelpers.PStr(ed, Prefix, $"所属系统 <{_system}>: ", _system);

            // A system name that is not in the catalog gives an empty code, so the pipes are
            // numbered L1, L2 and so on.
            var code = MepSystemRules.ByName(_system, MepFeature.LoadCatalog(out _))?.Code ?? string.Empty;
            var spec = MepModelKinds.Find("pipe");
            double total = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var component = new Model3DComponent
                {
                    Kind = "pipe",
                    Code = code + "L" + (i + 1),
                    Specification = _specification,
                    System = _system,
                    StartPoint = new[] { points[i].X, points[i].Y, _bottom },
                    EndPoint = new[] { points[i].X, points[i].Y, _top },
                    Diameter = _diameter,
                };
                Model3DCommandHelpers.Write(doc, ed, Prefix, "立管", component, spec, MepModelKinds.AppId);
                total += component.AxisLength * component.Scale;
            }
            ed.WriteMessage($"\n{Prefix}批量立管：{points.Count} 根（{code}L1…{code}L{points.Count}），合计 {total:F3} m");
        });
    }
}
