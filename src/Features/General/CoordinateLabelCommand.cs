/*
 * Interactive coordinate-label command: it prompts for a point in the current UCS, offers an S
 * keyword that opens the drawing-level settings dialog, then prompts for the text position. Both
 * picks are converted to world coordinates and passed to CoordinateLabelService.Create, and the
 * shown X/Y are echoed with the same swap and decimal settings the label uses. The settings dialog
 * reads the stored settings and DIMSCALE in one transaction, shows the dialog outside any
 * transaction, and writes the result in a second transaction only when OK is pressed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class CoordinateLabelCommand
    {
        public static void Run()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Editor editor = document.Editor;
            // The loop repeats only after the S keyword; every other path ends the command after
            // at most one label.
            while (true)
            {
                PromptPointOptions pointOptions = new PromptPointOptions("\n指定标注点 [设置(S)]");
                // Allowing none lets Enter end the command quietly, since a None status falls
                // through to the return below.
                pointOptions.AllowNone = true;
                pointOptions.Keywords.Add("S", "S", "设置(S)");
                PromptPointResult pointResult = editor.GetPoint(pointOptions);
                if (pointResult.Status == PromptStatus.Keyword && pointResult.StringResult == "S")
                {
                    ShowSettingsDialog();
                    continue;
                }

                if (pointResult.Status != PromptStatus.OK)
                {
                    return;
                }

                // GetPoint returns UCS coordinates; transforming to WCS makes the label text and
                // leader vertices world-based, matching what the reactor later reads.
                Point3d worldPoint = pointResult.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                PromptPointOptions anchorOptions = new PromptPointOptions("\n指定标注文字位置");
                anchorOptions.AllowNone = true;
                // The base point stays in UCS because prompt points are interpreted in the current
                // UCS; it draws a rubber band from the picked point.
                anchorOptions.BasePoint = pointResult.Value;
                anchorOptions.UseBasePoint = true;
                PromptPointResult anchorResult = editor.GetPoint(anchorOptions);
                if (anchorResult.Status != PromptStatus.OK)
                {
                    return;
                }

                Point3d worldAnchor = anchorResult.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                try
                {
                    ObjectId id = CoordinateLabelService.Create(document, worldPoint, worldAnchor);
                    if (id.IsNull)
                    {
                        editor.WriteMessage("\n坐标标注失败：无法创建标注。");
                        return;
                    }

                    // Settings are re-read here in their own transaction so the message uses the
                    // same values Create formatted the label with.
                    CoordinateLabelSettings settings = CoordinateLabelService.ReadSettings(document.Database);
                    double shownX = settings.SwapXY ? worldPoint.Y : worldPoint.X;
                    double shownY = settings.SwapXY ? worldPoint.X : worldPoint.Y;
                    // The format is e.g. "F3" for Decimals 3, so X 1234.5 prints as 1234.500.
                    string fmt = "F" + settings.Decimals.ToString();
                    editor.WriteMessage("\n✓ 坐标标注已创建：X=" + shownX.ToString(fmt) + "  Y=" + shownY.ToString(fmt));
                    editor.WriteMessage("\n  拖动引线端点即可实时更新；输入 ZBBZ 后按 S 可改图纸字高/小数位/XY 互换。");
                }
                catch (System.Exception ex)
                {
                    // The user sees the exception type and message; the full exception goes to the
                    // debug log.
                    editor.WriteMessage("\n坐标标注失败：" + ex.GetType().Name + ": " + ex.Message);
                    GeneralLog.Debug($"[坐标标注] 创建失败 {ex}");
                }

                return;
            }
        }

        private static void ShowSettingsDialog()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Database database = document.Database;
            CoordinateLabelSettings current;
            double dimscale;
            // The transaction is committed before the dialog opens, so no transaction stays open
            // while it is modal.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                current = CoordinateLabelSettings.Read(database, transaction);
                dimscale = CoordinateLabelSettings.ReadDrawingScale(database);
                transaction.Commit();
            }

            using (CoordinateLabelSettingsDialog dialog = new CoordinateLabelSettingsDialog(current, dimscale))
            {
                // Cancel or close leaves the stored settings untouched.
                if (Application.ShowModalDialog(dialog) != DialogResult.OK)
                {
                    return;
                }

                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    dialog.Result.Write(database, transaction);
                    transaction.Commit();
                }

                Editor editor = document.Editor;
                editor.WriteMessage($"\n✓ 坐标标注设置已保存（图纸级）：图纸字高 {dialog.Result.PaperTextHeight:0.##}mm，小数位 {dialog.Result.Decimals}，XY{(dialog.Result.SwapXY ? "互换" : "不互换")}");
                // Example: DIMSCALE 100 and paper height 3.5 show model height 350; the resolved
                // value is floored at 0.5.
                editor.WriteMessage($"\n  模型字高 = 1:{dimscale:0.###} × {dialog.Result.PaperTextHeight:0.##} = {dialog.Result.ResolveModelTextHeight(database):0.###}");
            }
        }
    }
}
