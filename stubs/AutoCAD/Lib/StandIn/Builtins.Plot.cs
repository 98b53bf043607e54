// Part of the CAD host stand-in: the host's command-line plot (-PLOT) and the UNDO marks. -PLOT asks
// the host's questions in order (detailed configuration, layout, page setup, device, and with the
// detailed branch the paper, units, orientation, area, scale, offset, style table and line weight
// questions), then whether to write to a file, its name, whether to save the changes to the page
// setup and whether to proceed, and writes the file (PlotWriter). UNDO Mark keeps the drawing as
// it is, UNDO BEgin and End open and close a group (no mark, as in the host), UNDO Back puts the
// drawing back as it was at the Mark, and UNDO Control takes its second answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class Builtins
    {
        [ModuleInitializer]
        internal static void RegisterPlotAndUndo()
        {
            CadSession.AddBuiltin("PLOT", Plot);
            CadSession.AddBuiltin("UNDO", Undo);
        }

        /// <summary>Asks a yes/no question; null when the prompt was cancelled.</summary>
        private static bool? YesNo(string prompt, bool def)
        {
            while (true)
            {
                var a = CadSession.ReadAnswer(prompt);
                if (a == null) return null;
                var t = a.Trim().TrimStart('_').ToUpperInvariant();
                if (t.Length == 0) return def;
                if (t == "Y" || t == "YES" || t == "是") return true;
                if (t == "N" || t == "NO" || t == "否") return false;
                CadSession.WriteMessage("\n需要 Y 或 N。");
            }
        }

        private static void Plot()
        {
            var doc = Doc;
            if (doc == null) return;
            var db = doc.Database;
            var detailed = YesNo("\n是否需要详细打印配置？[是(Y)/否(N)] <否>: ", false);
            if (detailed == null) return;
            var current = LayoutManager.Current.CurrentLayout;
            string warn = "";
            Layout layout;
            while (true)
            {
                var a = CadSession.ReadAnswer("\n" + warn + "输入布局名或 [?] <" + current + ">: ", true);
                if (a == null) return;
                var name = a.Trim().Length == 0 ? current : a.Trim();
                var id = LayoutManager.Current.GetLayoutId(name);
                if (!id.IsNull) { layout = (Layout)id.Target; break; }
                warn = "未找到布局“" + name + "”。";
            }
            if (CadSession.ReadAnswer("\n输入页面设置名 <>: ") == null) return;
            // the plot uses a copy of the page setup; it is saved to the layout only on request
            var settings = new PlotSettings(layout.ModelType);
            settings.CopyFrom(layout);
            var defDevice = settings.PlotConfigurationName == "无" ? "DWG To PDF.pc3" : settings.PlotConfigurationName;
            warn = "";
            while (true)
            {
                var a = CadSession.ReadAnswer("\n" + warn + "输入输出设备的名称或 [?] <" + defDevice + ">: ", true);
                if (a == null) return;
                var dev = a.Trim().Length == 0 ? defDevice : a.Trim();
                try { PlotSettingsValidator.Current.SetPlotConfigurationName(settings, dev, settings.CanonicalMediaName); break; }
                catch (Runtime.Exception) { warn = "未找到输出设备“" + dev + "”。"; }
            }
            if (detailed == true)
            {
                var media = PlotSettingsValidator.Current.GetCanonicalMediaNameList(settings).Cast<string>().ToList();
                var pa = CadSession.ReadAnswer("\n输入图纸尺寸或 [?] <" + settings.CanonicalMediaName + ">: ", true);
                if (pa == null) return;
                if (pa.Trim().Length > 0)
                {
                    var pick = media.FirstOrDefault(m => string.Equals(m, pa.Trim(), StringComparison.OrdinalIgnoreCase) || PlottingServices.PlotConfig.LocaleName(m).StartsWith(pa.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (pick != null) PlotSettingsValidator.Current.SetCanonicalMediaName(settings, pick);
                }
                foreach (var q in new[] { "\n输入图纸单位 [英寸(I)/毫米(M)] <毫米>: ", "\n输入图形方向 [纵向(P)/横向(L)] <横向>: ", "\n是否反向打印？[是(Y)/否(N)] <否>: ",
                    "\n输入打印区域 [显示(D)/范围(E)/图形界限(L)/视图(V)/窗口(W)/布局(LA)] <布局>: ", "\n输入打印比例 (打印的 毫米=图形单位) 或 [布满(F)] <布满>: ",
                    "\n输入打印偏移 (x,y) 或 [居中打印(C)] <0.00,0.00>: ", "\n是否按样式打印？[是(Y)/否(N)] <是>: ", "\n输入打印样式表名称或 [?] (输入 . 表示无) <>: ",
                    "\n是否打印线宽？[是(Y)/否(N)] <是>: ", "\n是否缩放线宽？[是(Y)/否(N)] <否>: " })
                    if (CadSession.ReadAnswer(q) == null) return;
            }
            var toFile = YesNo("\n是否写入文件 [是(Y)/否(N)] <N>: ", false);
            if (toFile == null) return;
            var ext = PlottingServices.PlotConfigManager.Find(settings.PlotConfigurationName)?.DefaultFileExtension ?? "pdf";
            string file = null;
            if (toFile == true)
            {
                var defFile = Path.ChangeExtension(string.IsNullOrEmpty(db.Filename) ? Path.Combine(Environment.CurrentDirectory, "Drawing1") : db.Filename, null) + "-" + layout.LayoutName + "." + ext;
                var a = CadSession.ReadAnswer("\n输入文件名 <" + defFile + ">: ", true);
                if (a == null) return;
                file = a.Trim().Trim('"').Length == 0 ? defFile : a.Trim().Trim('"');
            }
            var save = YesNo("\n是否保存修改到页面设置 [是(Y)/否(N)]? <N>: ", false);
            if (save == null) return;
            var go = YesNo("\n是否继续打印？[是(Y)/否(N)] <Y>: ", true);
            if (go != true) return;
            if (save == true)
                using (var tr = db.TransactionManager.StartTransaction()) { layout.CopyFrom(settings); tr.Commit(); }
            if (file == null)
            {
                CadSession.WriteMessage("\n设备 " + settings.PlotConfigurationName + " 没有连接打印机，未打印。\n");
                return;
            }
            PlotWriter.Write(db, settings, layout, file);
            CadSession.WriteMessage("\n正在打印到文件 " + file + "\n");
        }

        // ---------- UNDO ----------

        private static readonly Dictionary<Database, string> UndoMarks = new Dictionary<Database, string>();

        private static void Undo()
        {
            var doc = Doc;
            if (doc == null) return;
            var a = CadSession.ReadAnswer("\n输入要放弃的操作数目或 [自动(A)/控制(C)/开始(BE)/结束(E)/标记(M)/后退(B)] <1>: ");
            if (a == null) return;
            var t = a.Trim().TrimStart('_').ToUpperInvariant();
            var db = doc.Database;
            if (t == "M" || t == "MARK")
            {
                UndoMarks[db] = db.TextImage();
                return;
            }
            if (t == "C" || t == "CONTROL") { CadSession.ReadAnswer("\n输入 UNDO 控制选项 [全部(A)/无(N)/一个(O)/合并(C)/图层(L)] <全部>: "); return; }
            if (t == "BE" || t == "BEGIN" || t == "E" || t == "END" || t == "A" || t == "AUTO") return;
            if (t == "B" || t == "BACK")
            {
                if (!UndoMarks.TryGetValue(db, out var image)) { CadSession.WriteMessage("\n没有可后退到的标记。\n"); return; }
                db.LoadTextImage(image);
                UndoMarks.Remove(db);
                CadSession.WriteMessage("\n已后退到标记。\n");
                return;
            }
            int n = 1;
            if (t.Length > 0 && !int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                CadSession.WriteMessage("\n需要数目或选项关键字。\n");
                return;
            }
            CadSession.WriteMessage("\n替身的 UNDO 只回到 Mark 标记（UNDO Back）；没有逐条命令的撤销记录。\n");
        }
    }
}
