/*
 * Runs the grid earthwork takeoff from start to finish. The entry point asks in turn for a closed
 * boundary, a cell width, an existing-ground point set and a design surface. It then warns about
 * suspect survey data, computes volumes through EarthworkGrid, prints a command-line report, draws
 * the grid, zero-point crosses and optional labels into model space, and docks a results palette.
 * The boundary's bounding box, found once, feeds both the data check and the drawing. Any
 * cancelled prompt or failed step returns before the drawing is changed, and the two static fields
 * stop a second run while a palette is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Autodesk.AutoCAD.Windows;
using WinForms = System.Windows.Forms;
using CadQuantityTakeoffToolbox;

namespace CadQuantityTakeoffToolbox.Features.Municipal
{
    /// <summary>
    /// 方格网土方（FGWTF）命令：完整插值链路 + 结果报告 + 图上绘制。
    /// </summary>
    internal static class EarthworkGridCommand
    {
        /// <summary>
        /// The latest results palette; Run computes again once it is closed (the host hides it on
        /// its close button and keeps the handle).
        /// </summary>
        internal static PaletteSet _earthworkPalette;
        /// <summary>
        /// Set and cleared together with the palette field, so the two always refer to the same
        /// displayed result.
        /// </summary>
        internal static CadQuantityTakeoffToolbox.EarthworkPanel _earthworkPanel;

        public static void Run()
        {
            // While an earlier palette is still open, the command only brings it forward and
            // returns without prompting, so a new calculation needs that panel closed first;
            // errors while reshowing are swallowed.
            if (_earthworkPalette?.Visible == true)
            {
                try { _earthworkPalette.Visible = true; _earthworkPalette.Activate(0); } catch { }
                return;
            }

            // With no active document there is no editor to prompt through, so the command ends
            // silently.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            var ed = doc.Editor;
            var database = doc.Database;

            // 1. 选择闭合边界（取首个闭合多段线）
            if (!GetClosedBoundary(ed, database, out var boundary, out var bbox))
            {
                ed.WriteMessage("\n未选择有效的闭合边界多段线，已取消。");
                return;
            }

            // 2. 方格宽度（默认 20m）
            var widthOpts = new PromptDoubleOptions("\n方格宽度(米, 默认20): ")
            {
                DefaultValue = 20,
                AllowNegative = false,
                AllowZero = false,
                AllowNone = true
            };
            var widthRes = ed.GetDouble(widthOpts);
            // Enter and Esc both fall back to 20 here, so cancelling this prompt continues with
            // the default instead of aborting.
            double width = widthRes.Status == PromptStatus.OK ? widthRes.Value : 20;
            // Keeps the width positive, because the grid lines and the label height are stepped
            // and scaled by it.
            if (width <= 0)
            {
                ed.WriteMessage("\n方格宽度必须为正数。");
                return;
            }

            // 3. 数据源：一期（原始地貌），支持 .dat 文件或图上高程点
            if (!ChooseScatterSource(ed, database, "一期（原始地貌）", out var scatterZ1) || scatterZ1.Count == 0)
            {
                ed.WriteMessage("\n未获得一期数据，已取消。");
                return;
            }
            // A null field is treated as too few points to interpolate, ending the command before
            // the design surface is requested.
            var z1 = BuildPointField(scatterZ1);
            if (z1 == null)
            {
                ed.WriteMessage("\n一期数据点不足，无法插值。");
                return;
            }

            // 4. 二期（设计/完成面）：散点 / 设计平面 / 设计斜面
            if (!ChoosePhase2(ed, database, out var z2))
            {
                ed.WriteMessage("\n未获得二期数据，已取消。");
                return;
            }

            // 5. 数据健壮性体检
            RunDataHealthCheck(ed, scatterZ1, bbox);

            // 6. 计算
            EarthworkResult result;
            // Any exception from building or computing the grid is reported and ends the command
            // before anything is drawn or shown.
            try
            {
                result = new EarthworkGrid(boundary, width, z1, z2).Compute();
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n计算失败: {ex.Message}");
                return;
            }

            // 7. 结果报告
            ReportResult(ed, result);

            // 8. 图上绘制
            DrawEarthwork(database, boundary, bbox, result, width, AskAnnotate(ed));

            // The palette opens last, after the drawing transaction has committed.
            ShowEarthworkPanel(result);
        }

        /// <summary>
        /// 选择闭合边界多段线（LwPolyline / 2D Polyline / 3D Polyline 闭合）。
        /// </summary>
        private static bool GetClosedBoundary(Editor ed, Database database, out List<Point2D> boundary, out (double, double, double, double) bbox)
        {
            // Outputs are assigned up front so a false return leaves the caller with a null
            // boundary and an all-zero box.
            boundary = null;
            bbox = (0, 0, 0, 0);
            // Selection order decides: the first object that yields a closed polyline with at
            // least three vertices wins, and the rest are ignored.
            var opts = new PromptSelectionOptions { MessageForAdding = "\n选择闭合边界多段线（仅取首个闭合者）" };
            var sel = ed.GetSelection(opts);
            if (sel.Status != PromptStatus.OK)
                return false;

            using (var tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    if (id.IsNull || id.IsErased)
                        continue;
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null)
                        continue;
                    // A false result means the entity is not one of the three polyline kinds or is
                    // open.
                    if (!ExtractPolylinePoints(tr, entity, out var pts))
                        continue;
                    // Needed for lightweight polylines, whose extraction reports success whatever
                    // the vertex count.
                    if (pts.Count < 3)
                        continue;
                    boundary = pts;
                    break;
                }
                // The transaction only reads, so committing changes nothing in the drawing.
                tr.Commit();
                if (boundary == null)
                    return false;

                // Builds the box from vertices only, so bulge arcs are not followed; vertices
                // (0,0),(100,0),(100,50),(0,50) give (0,0,100,50) in the order minX, minY, maxX,
                // maxY.
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (var p in boundary)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
                bbox = (minX, minY, maxX, maxY);
                return true;
            }
        }

        /// <summary>
        /// 从 LwPolyline / 2D Polyline / 3D Polyline 提取顶点（2D 投影）。
        /// </summary>
        private static bool ExtractPolylinePoints(Transaction tr, Entity entity, out List<Point2D> pts)
        {
            // Only X and Y are kept; vertex elevations are dropped for every polyline kind.
            pts = new List<Point2D>();
            switch (entity)
            {
                case Polyline lw:
                    // Returns true even with fewer than three vertices, leaving that check to the
                    // caller.
                    if (!lw.Closed) return false;
                    for (int i = 0; i < lw.NumberOfVertices; i++)
                    {
                        Point2d p = lw.GetPoint2dAt(i);
                        pts.Add(new Point2D(p.X, p.Y));
                    }
                    return true;
                case Polyline2d p2d:
                    if (!p2d.Closed) return false;
                    foreach (ObjectId vid in p2d)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v)
                            pts.Add(new Point2D(v.Position.X, v.Position.Y));
                    }
                    return pts.Count >= 3;
                case Polyline3d p3d:
                    if (!p3d.Closed) return false;
                    foreach (ObjectId vid in p3d)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)
                            pts.Add(new Point2D(v.Position.X, v.Position.Y));
                    }
                    return pts.Count >= 3;
            }
            return false;
        }

        /// <summary>
        /// 选择数据源（一期/二期共用提取逻辑）：
        /// .dat文件 或 图上高程点 两路都支持散点数据.
        /// </summary>
        private static bool ChooseScatterSource(Editor ed, Database database, string label, out List<SurveyPoint> points)
        {
            points = null;
            var kw = new PromptKeywordOptions($"\n{label}数据源 [.dat文件(D)/图上高程点(P)] <D>: ")
            {
                AllowNone = true
            };
            kw.Keywords.Add("D", "D", ".dat文件");
            kw.Keywords.Add("P", "P", "图上高程点");
            kw.Keywords.Default = "D";
            PromptResult r = ed.GetKeywords(kw);
            // Enter or Esc selects the file route, so cancelling here opens the file dialog
            // instead of aborting.
            string choice = r.Status == PromptStatus.OK ? r.StringResult : "D";

            if (choice == "P")
            {
                points = ExtractElevationPoints(database, ed);
                // An empty list counts as failure, just like null.
                return points != null && points.Count > 0;
            }
            else
            {
                points = LoadDatPoints(ed);
                return points != null && points.Count > 0;
            }
        }

        /// <summary>
        /// 二期（设计/完成面）四路数据源：
        /// .dat文件 / 图上高程点 / 设计平面（常量标高） / 设计斜面（基准点+坡度）。
        /// </summary>
        private static bool ChoosePhase2(Editor ed, Database database, out ElevationField z2)
        {
            z2 = null;
            var kw = new PromptKeywordOptions("\n二期（设计/完成面）数据源 [散点(S)/设计平面(P)/设计斜面(L)] <S>: ")
            {
                AllowNone = true
            };
            kw.Keywords.Add("S", "S", "散点");
            kw.Keywords.Add("P", "P", "设计平面");
            kw.Keywords.Add("L", "L", "设计斜面");
            kw.Keywords.Default = "S";
            PromptResult r = ed.GetKeywords(kw);
            // Enter or Esc falls back to scattered points.
            string choice = r.Status == PromptStatus.OK ? r.StringResult : "S";

            if (choice == "P")
            {
                // The elevation prompt cannot abort; cancelling yields a flat design surface at 0.
                double planeElevation = PromptDouble(ed, "\n设计平面标高(米): ", 0);
                z2 = GridInterpolator.ConstantField(planeElevation);
                return true;
            }
            if (choice == "L")
            {
                var p0 = ed.GetPoint("\n设计斜面基准点: ");
                // Only the base point prompt can cancel the slope route; the elevation and both
                // slopes default to 0 when skipped.
                if (p0.Status != PromptStatus.OK)
                    return false;
                double baseZ = PromptDouble(ed, "\n基准点设计高程(米): ", 0);
                double sx = PromptDouble(ed, "\nX 方向坡度(每米抬升, 可负): ", 0);
                double sy = PromptDouble(ed, "\nY 方向坡度(每米抬升, 可负): ", 0);
                z2 = GridInterpolator.SlopeField(p0.Value.X, p0.Value.Y, baseZ, sx, sy);
                return true;
            }
            // 默认：散点（.dat文件或图上高程点）
            if (ChooseScatterSource(ed, database, "二期（设计面）", out var scatterZ2) && scatterZ2.Count > 0)
            {
                z2 = BuildPointField(scatterZ2);
                return z2 != null;
            }
            return false;
        }

        /// <summary>
        /// .dat 文件加载（CASS 坐标文件）。
        /// </summary>
        private static List<SurveyPoint> LoadDatPoints(Editor ed)
        {
            using (var dlg = new WinForms.OpenFileDialog
            {
                Filter = "CASS 坐标文件 (*.dat)|*.dat|所有文件 (*.*)|*.*",
                Title = "选择测量 .dat 文件（点号,编码,东Y,北X,高程）"
            })
            {
                // A cancelled dialog returns null, which the caller treats as no data.
                if (dlg.ShowDialog() != WinForms.DialogResult.OK)
                    return null;

                try
                {
                    // The whole file is read at once; read or parse errors are caught, reported
                    // and turned into null. The east (Y) column comes first and is the drawing X.
                    var cloud = SurveyPointCloud.ParseDat(File.ReadAllText(dlg.FileName), false);
                    ed.WriteMessage($"\n已解析 {cloud.Points.Count} 个测量点。");
                    return new List<SurveyPoint>(cloud.Points);
                }
                catch (Exception ex)
                {
                    ed.WriteMessage($"\n读取 .dat 失败: {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// 图上高程点提取：支持 点对象 / 带高程属性块 / 高程数字文字 / 三维多段线 / 多段线顶点。
        /// </summary>
        private static List<SurveyPoint> ExtractElevationPoints(Database database, Editor ed)
        {
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择高程点（支持：点对象 / 带高程属性块 / 高程数字文字 / 三维多段线顶点 / 多段线顶点）"
            };
            var sel = ed.GetSelection(opts);
            // A cancelled selection gives an empty list, which ChooseScatterSource reports as
            // failure.
            if (sel.Status != PromptStatus.OK)
                return new List<SurveyPoint>();

            var pts = new List<SurveyPoint>();
            using (var tr = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    if (id.IsNull || id.IsErased)
                        continue;
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity entity))
                        continue;
                    // Entity types not listed here, such as old-style 2D polylines, are skipped
                    // without a message.
                    switch (entity)
                    {
                        case DBPoint dbp:
                            pts.Add(new SurveyPoint(dbp.Position.X, dbp.Position.Y, dbp.Position.Z, "", ""));
                            break;
                        case BlockReference br:
                            // The insertion point's Z is the fallback; the first attribute whose
                            // text parses as a number overrides it, so attributes "A12" then
                            // "35.20" give 35.20.
                            double z = br.Position.Z;
                            foreach (ObjectId aid in br.AttributeCollection)
                            {
                                if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference att
                                    && double.TryParse(att.TextString, out double av))
                                {
                                    z = av;
                                    break;
                                }
                            }
                            pts.Add(new SurveyPoint(br.Position.X, br.Position.Y, z, "", ""));
                            break;
                        case DBText dbt:
                            // The whole string must parse as a number, so a text such as "H=35.2"
                            // contributes no point.
                            if (double.TryParse(dbt.TextString, out double dz))
                                pts.Add(new SurveyPoint(dbt.Position.X, dbt.Position.Y, dz, "", ""));
                            break;
                        case MText mt:
                            if (double.TryParse(mt.Text, out double mz))
                                pts.Add(new SurveyPoint(mt.Location.X, mt.Location.Y, mz, "", ""));
                            break;
                        case Polyline lw:
                            // Lightweight polyline vertices share the polyline's single elevation,
                            // so they all get the same Z.
                            for (int i = 0; i < lw.NumberOfVertices; i++)
                            {
                                Point3d v = lw.GetPoint3dAt(i);
                                pts.Add(new SurveyPoint(v.X, v.Y, v.Z, "", ""));
                            }
                            break;
                        case Polyline3d p3d:
                            foreach (ObjectId vid in p3d)
                            {
                                if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d pv)
                                    pts.Add(new SurveyPoint(pv.Position.X, pv.Position.Y, pv.Position.Z, "", ""));
                            }
                            break;
                    }
                }
                // The transaction only reads; the count is reported even when it is zero.
                tr.Commit();
                ed.WriteMessage($"\n已从图中提取 {pts.Count} 个高程点。");
            }
            return pts;
        }

        /// <summary>
        /// 数据健壮性体检：
        /// 1. 坐标落位检测——若点云包围盒不在边界范围内，提示 Y/X 可能写反；
        /// 2. 高程粗差检测（MAD）；
        /// 3. 稀疏度检测（点数 &lt; 3）。
        /// 只给提示不改数据。
        /// </summary>
        private static void RunDataHealthCheck(Editor ed, List<SurveyPoint> points, (double, double, double, double) bbox)
        {
            if (points == null || points.Count == 0)
                return;

            // The point cloud is built only for these checks; the points passed in are not
            // altered.
            var cloud = new SurveyPointCloud(points);
            var pBox = cloud.BoundingBox;
            var qBox = new BoundingBox2D { MinX = bbox.Item1, MinY = bbox.Item2, MaxX = bbox.Item3, MaxY = bbox.Item4 };
            var fit = SurveyPointCloud.SuggestCoordinateSwap(pBox, qBox);
            // Item1 is read as "inside the boundary" and Item2 as "swap suggested"; when both are
            // false, no placement message is printed.
            if (!fit.Item1 && fit.Item2)
                ed.WriteMessage("\n⚠ 数据体检：点云包围盒不在边界内，疑似 Y/X 坐标写反！请核对 .dat 第3/4列是否为 东(Y)/北(X)。");
            else if (fit.Item1)
                ed.WriteMessage("\n✓ 数据体检：点云包围盒落在边界内，Y/X 顺序正常。");

            // Only the number of outliers is reported; they stay in the data used for
            // interpolation.
            var outliers = cloud.DetectOutliersByElevationZ();
            if (outliers.Count > 0)
                ed.WriteMessage($"\n⚠ 数据体检：检测到 {outliers.Count} 个疑似高程粗差点（MAD 离群），建议核对数据源。");

            // Reached only with one or two points, since an empty list returned earlier.
            if (points.Count < 3)
                ed.WriteMessage("\n⚠ 数据体检：高程点过少（<3），IDW 插值不可靠。");
        }

        /// <summary>
        /// 命令行结果报告。
        /// </summary>
        private static void ReportResult(Editor ed, EarthworkResult result)
        {
            ed.WriteMessage("\n──── 方格网土方计算完成 ────");
            // The width prints without decimals, so a 12.4 m cell shows as 12; the cell total is
            // simply columns times rows.
            ed.WriteMessage($"\n方格宽度: {result.GridWidth:F0} m   网格: {result.Columns}×{result.Rows} = {result.Columns * result.Rows}");
            ed.WriteMessage($"\n整格: {result.FullCellCount}   部分格: {result.PartialCellCount}   跳过: {result.SkippedCount}");
            ed.WriteMessage($"\n总挖方: {result.TotalCut:F2} m³");
            ed.WriteMessage($"\n总填方: {result.TotalFill:F2} m³");
            // Positive means cut exceeds fill, for example 1200 cut and 800 fill print as 400.00.
            ed.WriteMessage($"\n净方量(挖-填): {result.NetVolume:F2} m³");
            ed.WriteMessage($"\n总面积: {result.TotalArea:F2} m²");
            // One cell with an extrapolated corner is enough to show the warning.
            if (result.Cells.Any(c => c.Extrapolated))
                ed.WriteMessage("\n⚠ 部分角点高程为外推值（超出已知点范围），结果仅供参考。");
        }

        /// <summary>
        /// 图上绘制：方格网线（格线图层）、零线（零线图层）、可选每格施工高度文字（标高图层）。
        /// </summary>
        private static void DrawEarthwork(Database database, List<Point2D> boundary,
            (double, double, double, double) bbox, EarthworkResult result, double width, bool annotate)
        {
            // The grid starts at the box's lower-left corner; with Columns 5, width 20 and minX 0,
            // the verticals fall at x 0, 20, 40, 60, 80 and 100.
            double minX = bbox.Item1, minY = bbox.Item2;
            double maxX = bbox.Item3, maxY = bbox.Item4;
            int n = result.Columns;
            int m = result.Rows;

            using (var tr = database.TransactionManager.StartTransaction())
            {
                // Each helper layer is ensured with its own color index inside this transaction
                // before any entity is placed on it.
                ObjectId gridLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkGrid", 8);
                ObjectId zeroLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkZero", 1);
                ObjectId labelLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkLabel", 4);

                var msId = SymbolUtilityServices.GetBlockModelSpaceId(database);
                // Model space is opened for write once and receives every line, cross and label of
                // this run.
                var ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForWrite);

                // 方格网垂直线
                for (int i = 0; i <= n; i++)
                {
                    double x = minX + i * width;
                    var line = new Line(new Point3d(x, minY, 0), new Point3d(x, maxY, 0)) { LayerId = gridLayer };
                    ms.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                }
                // 方格网水平线
                for (int j = 0; j <= m; j++)
                {
                    double y = minY + j * width;
                    var line = new Line(new Point3d(minX, y, 0), new Point3d(maxX, y, 0)) { LayerId = gridLayer };
                    ms.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                }

                // 零线（零线图层，十字标记）
                double mark = width / 10.0;
                foreach (var seg in result.ZeroLines)
                {
                    double x = seg.A.X, y = seg.A.Y;
                    var h = new Line(new Point3d(x - mark, y, 0), new Point3d(x + mark, y, 0)) { LayerId = zeroLayer };
                    var v = new Line(new Point3d(x, y - mark, 0), new Point3d(x, y + mark, 0)) { LayerId = zeroLayer };
                    ms.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
                    ms.AppendEntity(v); tr.AddNewlyCreatedDBObject(v, true);
                }

                // 可选：施工高度文字（标高图层）
                if (annotate)
                {
                    // Text height is a twelfth of the width but at least 1, so width 20 gives
                    // about 1.67 and width 6 is raised to 1.
                    double textHeight = Math.Max(width / 12.0, 1.0);
                    foreach (var cell in result.Cells)
                    {
                        // One label per result cell, partial cells included, showing the average
                        // construction height to two decimals at the cell centre.
                        string txt = $"{cell.ConstructionAvg:F2}";
                        var mt = new MText
                        {
                            Contents = txt,
                            Location = new Point3d(cell.CenterX, cell.CenterY, 0),
                            Height = textHeight,
                            LayerId = labelLayer,
                            Attachment = AttachmentPoint.MiddleCenter
                        };
                        ms.AppendEntity(mt);
                        tr.AddNewlyCreatedDBObject(mt, true);
                    }
                }

                // A single commit adds grid, crosses and labels together; an exception before it
                // leaves the drawing unchanged.
                tr.Commit();
            }
        }

        /// <summary>
        /// Only an explicit Y returns true; Enter or Esc leave labels off.
        /// </summary>
        private static bool AskAnnotate(Editor ed)
        {
            var kw = new PromptKeywordOptions("\n是否标注每格施工高度文字 [是(Y)/否(N)] <N>: ")
            {
                AllowNone = true
            };
            kw.Keywords.Add("Y", "Y", "是");
            kw.Keywords.Add("N", "N", "否");
            kw.Keywords.Default = "N";
            PromptResult r = ed.GetKeywords(kw);
            return r.Status == PromptStatus.OK && r.StringResult == "Y";
        }

        /// <summary>
        /// 以 PaletteSet 面板显示计算结果。
        /// </summary>
        private static void ShowEarthworkPanel(EarthworkResult result)
        {
            // A new panel is built for each computed result and kept in the static field beside
            // its palette.
            var panel = new EarthworkPanel(result);
            _earthworkPanel = panel;

            var pps = new PaletteSet("方格网土方 (FGWTF)")
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.Snappable
                    | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new Size(560, 360),
                Size = new Size(560, 560),
                DockEnabled = DockSides.Left
            };
            pps.Add("土方计算", panel);

            // Shown before docking so the dock side applies to a visible palette.
            pps.Visible = true;
            pps.Dock = DockSides.Left;
            _earthworkPalette = pps;
            // Destroying the panel's window handle clears both static fields.
            panel.HandleDestroyed += (s, e) => { _earthworkPalette = null; _earthworkPanel = null; };
        }

        /// <summary>
        /// 由高程点构建插值场。
        /// </summary>
        private static ElevationField BuildPointField(List<SurveyPoint> pts)
        {
            // Returns null only for missing or empty input; otherwise the field comes from a
            // GridInterpolator over the cloud.
            if (pts == null || pts.Count == 0)
                return null;
            var cloud = new SurveyPointCloud(pts);
            var interp = new GridInterpolator(cloud, 10);
            return interp.ToField();
        }

        /// <summary>
        /// Unlike the width prompt, no sign limits are set here, and any non-OK status, Esc
        /// included, returns the default, so these prompts never abort the command.
        /// </summary>
        private static double PromptDouble(Editor ed, string message, double def)
        {
            var opts = new PromptDoubleOptions(message)
            {
                DefaultValue = def,
                AllowNone = true
            };
            var res = ed.GetDouble(opts);
            return res.Status == PromptStatus.OK ? res.Value : def;
        }
    }
}
