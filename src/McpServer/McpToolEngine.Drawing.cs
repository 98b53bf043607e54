/*
 * Reads a drawing's sheet limits, and writes them only when all four corners arrive, then reports
 * the limits together with the drawing extents and the paper-space limits. Input is checked before
 * RunInDoc is entered. All database access happens inside the RunInDoc delegate. The health report
 * only runs QaHealthReportCore through the same RunInDoc path.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    using System.Text.Json;
    using System.Windows.Forms;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using DBColor = Autodesk.AutoCAD.Colors.Color;
    using ColorMethod = global::Autodesk.AutoCAD.Colors.ColorMethod;

    partial class McpToolEngine
    {
        // ----- drawing_limits -----
        // 读/写图形界限 — 出图图框必须先知道纸多大：读 Limmin/Limmax，
        // 四个角都给时就是"set"模式（四个角都给才写）。

        /// <summary>读/写图形界限：不带角点 = 读 Limmin/Limmax；带 minx/miny/maxx/maxy = 写</summary>
        public object DrawingLimits(JsonElement args)
        {
            // The four flags say which corner keys were present. A read-only call passes none of
            // them, and then the coordinates are never used.
            double minx = 0, miny = 0, maxx = 0, maxy = 0;
            bool has1 = StyNum(args, "minx", out minx), has2 = StyNum(args, "miny", out miny),
                 has3 = StyNum(args, "maxx", out maxx), has4 = StyNum(args, "maxy", out maxy);
            bool anyGiven = has1 || has2 || has3 || has4;
            bool allGiven = has1 && has2 && has3 && has4;
            // A partial set is rejected before the document is touched. For example, sending only
            // minx and maxx returns invalid_input and writes nothing.
            if (anyGiven && !allGiven)
                return StyFail("invalid_input", "写图形界限必须同时给 minx/miny/maxx/maxy",
                               "只给部分角点没有合理默认值；只想读就别传这四个键");
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return StyFail("no_document", "没有打开的图纸");
                Database db = doc.Database;
                bool wrote = false;
                if (allGiven)
                {
                    // The check uses <=, so a zero-size box such as minx=0, maxx=0 is refused. A
                    // swapped pair is refused too.
                    if (maxx <= minx || maxy <= miny)
                        return StyFail("invalid_input", "maxx/maxy 必须大于 minx/miny",
                                       $"收到 ({minx},{miny})-({maxx},{maxy})");
                    db.Limmin = new Point2d(minx, miny);
                    db.Limmax = new Point2d(maxx, maxy);
                    wrote = true;
                }
                // The limits are read back after any write, so the reply shows what the database
                // holds. The reversed-limits test is strict, so zero-width stored limits still
                // pass.
                Point2d lmn = db.Limmin, lmx = db.Limmax;
                if (lmx.X < lmn.X || lmx.Y < lmn.Y)
                    return StyFail("engine", "读回的界限反向（min 大于 max），文件本身可能已损坏",
                                   "先 drawing_audit 修一遍再读");
                Point3d emn = db.Extmin, emx = db.Extmax;
                // For limits (0,0)-(420,297), width is 420, height is 297 and area is 420*297 =
                // 124740.
                double w = lmx.X - lmn.X, h = lmx.Y - lmn.Y;
                return new
                {
                    ok = true,
                    wrote,
                    min = P2(lmn), max = P2(lmx),
                    width = w, height = h, area = w * h,
                    extents = new { min = P3(emn), max = P3(emx) },
                    plimmin = P2(db.Plimmin), plimmax = P2(db.Plimmax),
                    hint = wrote
                        ? "已写入。注意 LIMCHECK 控制会不会真的拦住越界绘制（sysvar_get name=LIMCHECK）"
                        : "只读。要写请四个角点一起传：{\"minx\":0,\"miny\":0,\"maxx\":420,\"maxy\":297}"
                };
            });
        }

        // ----- qa_health_report -----
        // 一图式健康报告：在文档上下文里跑一遍体检编排。

        /// <summary>一图式健康报告（在当前文档上下文中执行）</summary>
        public object QaHealthReport(JsonElement args) => RunInDoc<object>(QaHealthReportCore);
    }
}
