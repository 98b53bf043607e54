/*
 * Runs an interactive grid-method earthwork takeoff inside AutoCAD. Run asks the user, step by
 * step, for a closed boundary, a cell width, the phase-one (existing ground) points and the
 * phase-two surface. It turns each point source into an ElevationField through GridInterpolator,
 * then passes the boundary, width and both fields to EarthworkGrid.Compute. The result goes to the
 * command line, to new grid, zero-point and label entities in model space, and to a docked
 * palette. The two static fields hold that palette and its panel between runs, and the panel's
 * HandleDestroyed event clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Entry point for the earthwork grid command. While its results palette is open, running the
/// command again only reshows it and starts no new calculation; once closed, it computes again.
/// </summary>
internal static class EarthworkGridCommand
{
    /// <summary>
    /// The palette from the last run; Run checks its visibility to decide whether to reshow it
    /// instead of calculating again.
    /// </summary>
    internal static Autodesk.AutoCAD.Windows.PaletteSet? _earthworkPalette;

    /// <summary>
    /// The panel hosted in the palette; it is set and cleared together with the palette.
    /// </summary>
    internal static CadQuantityTakeoffToolbox.EarthworkPanel? _earthworkPanel;

    /// <summary>
    /// Each step that fails or is cancelled prints a message and returns, so nothing is drawn until
    /// the calculation has succeeded.
    /// </summary>
    public static void Run()
    {
        // A palette that is still open blocks a fresh run; a closed one (the host only hides it)
        // does not.
        if (_earthworkPalette?.Visible == true)
        {
            // Any exception from reshowing is swallowed, and the run still ends here without a new
            // calculation.
            try { _earthworkPalette.Visible = true; _earthworkPalette.Activate(0); }
            catch { }
            return;
        }

        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Database database = doc.Database;

        // Step 1: 边界多段线
        if (!GetClosedBoundary(ed, database, out List<Point2D>? boundary, out (double MinX, double MinY, double MaxX, double MaxY) bbox))
        {
            ed.WriteMessage("\n未选择有效的闭合边界多段线，已取消。");
            return;
        }

        // Step 2: 方格宽度
        var widthOpts = new PromptDoubleOptions("\n方格宽度(米, 默认20): ")
        {
            DefaultValue = 20,
            AllowNegative = false,
            AllowZero = false,
            AllowNone = true
        };
        PromptDoubleResult widthResult = ed.GetDouble(widthOpts);
        // Any status other than OK, whether Enter on the default or a cancel, falls back to 20 m,
        // so the command carries on.
        double width = widthResult.Status == PromptStatus.OK ? widthResult.Value : 20.0;
        // The prompt options already forbid zero and negative values; this check also covers the
        // fallback path.
        if (width <= 0)
        {
            ed.WriteMessage("\n方格宽度必须为正数。");
            return;
        }

        // Step 3: 一期数据源（.dat 或 图上高程点）
        if (!ChooseScatterSource(ed, database, "一期（原始地貌）", out List<SurveyPoint>? phase1Points))
        {
            ed.WriteMessage("\n未获得一期数据，已取消。");
            return;
        }

        // Phase-one points are already known to be non-empty here, because ChooseScatterSource
        // returns false for a null or empty list.
        ElevationField? z1 = BuildPointField(phase1Points);
        if (z1 is null) { ed.WriteMessage("\n一期数据点不足，无法插值。"); return; }

        // Step 4: 二期数据源（散点 / 设计平面 / 设计斜面）
        if (!ChoosePhase2(ed, database, out ElevationField? z2))
        {
            ed.WriteMessage("\n未获得二期数据，已取消。");
            return;
        }

        // 数据体检
        RunDataHealthCheck(ed, phase1Points!, bbox);

        // Step 5: 计算
        EarthworkResult result;
        // Any exception from building or computing the grid is reported with its message, and the
        // command ends before anything is drawn.
        try { result = new EarthworkGrid(boundary!, width, z1, z2!).Compute(); }
        catch (Exception ex) { ed.WriteMessage($"\n计算失败: {ex.Message}"); return; }

        // Step 6: 输出统计
        ReportResult(ed, result);

        // Step 7: CAD 绘制方格网 + 可选高度文字
        bool annotate = AskAnnotate(ed);
        DrawEarthwork(database, boundary!, bbox, result, width, annotate);

        // Step 8: 面板
        ShowEarthworkPanel(result);
    }

    /// <summary>选择闭合边界多段线（多段线/二维多段线/三维多段线均可），取首个闭合者。</summary>
    private static bool GetClosedBoundary(Editor ed, Database database,
        out List<Point2D>? boundary,
        out (double MinX, double MinY, double MaxX, double MaxY) bbox)
    {
        // The out values are set first so that every false return leaves a null boundary and a
        // zero box.
        boundary = null;
        bbox = (0, 0, 0, 0);

        var opts = new PromptSelectionOptions { MessageForAdding = "\n选择闭合边界多段线（仅取首个闭合者）" };
        PromptSelectionResult res = ed.GetSelection(opts);
        if (res.Status != PromptStatus.OK) return false;

        using Transaction tr = database.TransactionManager.StartTransaction();
        // Entities are tried in selection-set order; the first closed polyline that yields at
        // least three points wins, and the rest are ignored.
        foreach (ObjectId id in res.Value.GetObjectIds())
        {
            if (id.IsNull || id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            if (!ExtractPolylinePoints(tr, ent, out List<Point2D> pts)) continue;
            // A lightweight Polyline returns true whatever its vertex count, so this check rejects
            // closed ones with fewer than three vertices.
            if (pts.Count < 3) continue;
            boundary = pts;
            break;
        }
        // The transaction only reads, and committing it ends it without changes.
        tr.Commit();
        if (boundary is null) return false;

        // The box is taken over the vertices alone, e.g. (0,0), (100,0), (100,50) gives (0, 0,
        // 100, 50); later it anchors the drawn grid lines and serves as the health check's
        // reference box.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (Point2D p in boundary)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        bbox = (minX, minY, maxX, maxY);
        return true;
    }

    /// <summary>
    /// Only closed polylines of the three kinds count; the Z values are dropped, and for Polyline
    /// only vertex positions are read, not bulges.
    /// </summary>
    private static bool ExtractPolylinePoints(Transaction tr, Entity entity, out List<Point2D> pts)
    {
        pts = [];
        switch (entity)
        {
            case Polyline pl when pl.Closed:
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p = pl.GetPoint2dAt(i);
                    pts.Add(new Point2D(p.X, p.Y));
                }
                return true;
            case Polyline2d pl2d when pl2d.Closed:
                foreach (ObjectId vid in pl2d)
                {
                    // Vertex ids are opened in the caller's transaction, so this must run while
                    // that transaction is still active.
                    if (tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v)
                        pts.Add(new Point2D(v.Position.X, v.Position.Y));
                }
                return pts.Count >= 3;
            case Polyline3d pl3d when pl3d.Closed:
                foreach (ObjectId vid in pl3d)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d pv)
                        pts.Add(new Point2D(pv.Position.X, pv.Position.Y));
                }
                return pts.Count >= 3;
            default:
                return false;
        }
    }

    /// <summary>散点数据源 UI：.dat 文件 / 图上高程点。</summary>
    private static bool ChooseScatterSource(Editor ed, Database database, string label,
        out List<SurveyPoint>? points)
    {
        points = null;
        var opts = new PromptKeywordOptions(
            $"\n{label}数据源 [.dat文件(D)/图上高程点(P)] <D>: ")
        { AllowNone = true };
        opts.Keywords.Add("D", "D", ".dat文件");
        opts.Keywords.Add("P", "P", "图上高程点");
        opts.Keywords.Default = "D";

        PromptResult pr = ed.GetKeywords(opts);
        // Enter or cancel both pick the .dat file route.
        string choice = pr.Status == PromptStatus.OK ? pr.StringResult : "D";

        if (choice == "P")
        {
            points = ExtractElevationPoints(database, ed);
            // An empty selection counts as failure, the same as a null list.
            return points != null && points.Count > 0;
        }

        points = LoadDatPoints(ed);
        return points != null && points.Count > 0;
    }

    /// <summary>二期数据源 UI：散点 / 设计平面 / 设计斜面。</summary>
    private static bool ChoosePhase2(Editor ed, Database database, out ElevationField? z2)
    {
        // Only the scatter route and a cancelled base-point prompt can return false; the plane and
        // slope routes always succeed.
        z2 = null;
        var ko = new PromptKeywordOptions(
            "\n二期（设计/完成面）数据源 [散点(S)/设计平面(P)/设计斜面(L)] <S>: ")
        { AllowNone = true };
        ko.Keywords.Add("S", "S", "散点");
        ko.Keywords.Add("P", "P", "设计平面");
        ko.Keywords.Add("L", "L", "设计斜面");
        ko.Keywords.Default = "S";

        PromptResult pr = ed.GetKeywords(ko);
        string choice = pr.Status == PromptStatus.OK ? pr.StringResult : "S";

        if (choice == "P")
        {
            // A cancelled or empty answer gives a design elevation of 0.
            double elevation = PromptDouble(ed, "\n设计平面标高(米): ", 0);
            z2 = GridInterpolator.ConstantField(elevation);
            return true;
        }

        if (choice == "L")
        {
            var po = new PromptPointOptions("\n设计斜面基准点: ");
            PromptPointResult pr2 = ed.GetPoint(po);
            if (pr2.Status != PromptStatus.OK) return false;

            Point3d bp = pr2.Value;
            // Cancelling any of these three prompts gives 0, so a slope surface with zero slopes
            // is just a flat plane at the base elevation.
            double elev = PromptDouble(ed, "\n基准点设计高程(米): ", 0);
            double slopeX = PromptDouble(ed, "\nX 方向坡度(每米抬升, 可负): ", 0);
            double slopeY = PromptDouble(ed, "\nY 方向坡度(每米抬升, 可负): ", 0);
            // The base point's X and Y are passed as they were picked; its Z is ignored in favour
            // of the typed elevation.
            z2 = GridInterpolator.SlopeField(bp.X, bp.Y, elev, slopeX, slopeY);
            return true;
        }

        // 默认：散点
        if (ChooseScatterSource(ed, database, "二期（设计面）", out List<SurveyPoint>? pts) && pts!.Count > 0)
        {
            z2 = BuildPointField(pts);
            return z2 != null;
        }

        return false;
    }

    private static List<SurveyPoint>? LoadDatPoints(Editor ed)
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "CASS 坐标文件 (*.dat)|*.dat|所有文件 (*.*)|*.*",
            Title = "选择测量 .dat 文件（点号,编码,东Y,北X,高程）"
        };
        // Closing or cancelling the dialog returns null, which the caller treats as no data.
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;

        try
        {
            // Read or parse errors are caught below and reported, and then null is returned.
            string text = System.IO.File.ReadAllText(dlg.FileName);
            // The file is read as east(Y), north(X), elevation, as the dialog title says: the east
            // column comes first and is the drawing X.
            SurveyPointCloud cloud = SurveyPointCloud.ParseDat(text, false);
            ed.WriteMessage($"\n已解析 {cloud.Points.Count} 个测量点。");
            // The caller gets a new list built from the parsed points.
            return new List<SurveyPoint>(cloud.Points);
        }
        catch (Exception ex)
        {
            ed.WriteMessage($"\n读取 .dat 失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>从图上选取点/块/文字/多段线顶点 → SurveyPoint 列表。</summary>
    private static List<SurveyPoint> ExtractElevationPoints(Database database, Editor ed)
    {
        var opts = new PromptSelectionOptions
        {
            MessageForAdding = "\n选择高程点（支持：点对象 / 带高程属性块 / 高程数字文字 / 三维多段线顶点 / 多段线顶点）"
        };
        PromptSelectionResult res = ed.GetSelection(opts);
        // A cancelled selection gives an empty list rather than null; the caller rejects both.
        if (res.Status != PromptStatus.OK) return new List<SurveyPoint>();

        var result = new List<SurveyPoint>();
        using Transaction tr = database.TransactionManager.StartTransaction();
        foreach (ObjectId id in res.Value.GetObjectIds())
        {
            if (id.IsNull || id.IsErased) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;

            switch (ent)
            {
                case DBPoint dbp:
                    // Selected objects contribute no point number or code, so both are empty
                    // strings.
                    result.Add(new SurveyPoint(dbp.Position.X, dbp.Position.Y, dbp.Position.Z, "", ""));
                    break;
                case BlockReference br:
                {
                    // A block's insertion Z is the fallback; the first attribute whose text parses
                    // as a number overrides it.
                    double z = br.Position.Z;
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference att &&
                            double.TryParse(att.TextString, out double az))
                        { z = az; break; }
                    }
                    result.Add(new SurveyPoint(br.Position.X, br.Position.Y, z, "", ""));
                    break;
                }
                case DBText dbt:
                    // Text counts only when its whole string parses as a number under the current
                    // culture; other text is skipped.
                    if (double.TryParse(dbt.TextString, out double dz))
                        result.Add(new SurveyPoint(dbt.Position.X, dbt.Position.Y, dz, "", ""));
                    break;
                case MText mt:
                    // The plain Text value, not the formatted Contents, is parsed.
                    if (double.TryParse(mt.Text, out double mz))
                        result.Add(new SurveyPoint(mt.Location.X, mt.Location.Y, mz, "", ""));
                    break;
                case Polyline pl:
                    // Each vertex becomes a point; for a lightweight polyline every vertex shares
                    // the polyline's elevation as Z.
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        Point3d pp = pl.GetPoint3dAt(i);
                        result.Add(new SurveyPoint(pp.X, pp.Y, pp.Z, "", ""));
                    }
                    break;
                case Polyline3d pl3d:
                    foreach (ObjectId vid in pl3d)
                    {
                        if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d pv)
                            result.Add(new SurveyPoint(pv.Position.X, pv.Position.Y, pv.Position.Z, "", ""));
                    }
                    break;
            }
        }
        // Entity types not matched above are ignored, and duplicate positions are kept as they
        // are.
        tr.Commit();
        ed.WriteMessage($"\n已从图中提取 {result.Count} 个高程点。");
        return result;
    }

    /// <summary>数据体检：包围盒与边界比对（Y/X 顺序）、MAD 高程离群检测、点量检查。</summary>
    private static void RunDataHealthCheck(Editor ed, List<SurveyPoint> points,
        (double MinX, double MinY, double MaxX, double MaxY) bbox)
    {
        // Only phase-one points are checked; the checks print warnings but never stop the command.
        if (points == null || points.Count == 0) return;

        var cloud = new SurveyPointCloud(points);
        BoundingBox2D pcBox = cloud.BoundingBox;
        var boundBox = new BoundingBox2D { MinX = bbox.MinX, MinY = bbox.MinY, MaxX = bbox.MaxX, MaxY = bbox.MaxY };

        // 坐标顺序体检：点云完全在边界外且交换后重合 → Y/X 写反
        (bool noSwap, bool swapped) =
            SurveyPointCloud.SuggestCoordinateSwap(pcBox, boundBox, 1.0);
        // If neither flag is set, no coordinate-order message is printed at all.
        if (!noSwap && swapped)
            ed.WriteMessage("\n⚠ 数据体检：点云包围盒不在边界内，疑似 Y/X 坐标写反！" +
                            "请核对 .dat 第3/4列是否为 东(Y)/北(X)。");
        else if (noSwap)
            ed.WriteMessage("\n✓ 数据体检：点云包围盒落在边界内，Y/X 顺序正常。");

        // 高程离群（MAD）
        List<int> outliers = cloud.DetectOutliersByElevationZ(3.0);
        if (outliers.Count > 0)
            ed.WriteMessage($"\n⚠ 数据体检：检测到 {outliers.Count} 个疑似高程粗差点（MAD 离群），建议核对数据源。");

        // 点量不足
        if (points.Count < 3)
            ed.WriteMessage("\n⚠ 数据体检：高程点过少（<3），IDW 插值不可靠。");
    }

    /// <summary>
    /// Only prints the result; the extrapolation warning appears if at least one cell is flagged.
    /// </summary>
    private static void ReportResult(Editor ed, EarthworkResult result)
    {
        ed.WriteMessage("\n──── 方格网土方计算完成 ────");
        // The width is shown rounded to whole metres, e.g. 12.5 prints as 12 or 13 depending on
        // rounding, while the calculation uses the exact value.
        ed.WriteMessage($"\n方格宽度: {result.GridWidth:F0} m   网格: {result.Columns}×{result.Rows} = {result.Columns * result.Rows}");
        ed.WriteMessage($"\n整格: {result.FullCellCount}   部分格: {result.PartialCellCount}   跳过: {result.SkippedCount}");
        ed.WriteMessage($"\n总挖方: {result.TotalCut:F2} m³");
        ed.WriteMessage($"\n总填方: {result.TotalFill:F2} m³");
        ed.WriteMessage($"\n净方量(挖-填): {result.NetVolume:F2} m³");
        ed.WriteMessage($"\n总面积: {result.TotalArea:F2} m²");

        if (result.Cells.Any(c => c.Extrapolated))
            ed.WriteMessage("\n⚠ 部分角点高程为外推值（超出已知点范围），结果仅供参考。");
    }

    /// <summary>
    /// Every entity is added in one transaction at Z 0, so an exception before Commit leaves none
    /// of them in the drawing.
    /// </summary>
    private static void DrawEarthwork(Database database, List<Point2D> boundary,
        (double MinX, double MinY, double MaxX, double MaxY) bbox,
        EarthworkResult result, double width, bool annotate)
    {
        double minX = bbox.MinX, minY = bbox.MinY, maxX = bbox.MaxX, maxY = bbox.MaxY;
        int cols = result.Columns, rows = result.Rows;

        using Transaction tr = database.TransactionManager.StartTransaction();
        ObjectId gridLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkGrid", 8);
        ObjectId zeroLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkZero", 1);
        ObjectId labelLayer = AuxLayerHelper.EnsureAuxLayer(database, tr, "CADQTO-EarthworkLabel", 4);
        var modelSpace = (BlockTableRecord)tr.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

        // 1. 方格网线
        for (int c = 0; c <= cols; c++)
        {
            double x = minX + c * width;
            var line = new Line(new Point3d(x, minY, 0), new Point3d(x, maxY, 0)) { LayerId = gridLayer };
            modelSpace.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
        }
        // Horizontal lines always run from minX to maxX, whatever the column count.
        for (int r = 0; r <= rows; r++)
        {
            double y = minY + r * width;
            var line = new Line(new Point3d(minX, y, 0), new Point3d(maxX, y, 0)) { LayerId = gridLayer };
            modelSpace.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
        }

        // 2. 零线点（十字标记）
        double crossSize = width / 10.0;
        foreach (ZeroLineSegment zl in result.ZeroLines)
        {
            // Only endpoint A of each zero-line segment gets a cross; B is not drawn.
            double zx = zl.A.X, zy = zl.A.Y;
            var h = new Line(new Point3d(zx - crossSize, zy, 0), new Point3d(zx + crossSize, zy, 0)) { LayerId = zeroLayer };
            var v = new Line(new Point3d(zx, zy - crossSize, 0), new Point3d(zx, zy + crossSize, 0)) { LayerId = zeroLayer };
            modelSpace.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            modelSpace.AppendEntity(v); tr.AddNewlyCreatedDBObject(v, true);
        }

        // 3. 可选：每格施工高度文字
        if (annotate)
        {
            // Text height is width/12 with a floor of 1, e.g. 20 m gives about 1.67, while 6 m
            // gives 1.0.
            double textHeight = Math.Max(width / 12.0, 1.0);
            foreach (EarthworkCell c in result.Cells)
            {
                var mt = new MText
                {
                    Contents = $"{c.ConstructionAvg:F2}",
                    Location = new Point3d(c.CenterX, c.CenterY, 0),
                    Height = textHeight,
                    LayerId = labelLayer,
                    Attachment = AttachmentPoint.MiddleCenter
                };
                modelSpace.AppendEntity(mt); tr.AddNewlyCreatedDBObject(mt, true);
            }
        }

        tr.Commit();
    }

    private static bool AskAnnotate(Editor ed)
    {
        var opts = new PromptKeywordOptions("\n是否标注每格施工高度文字 [是(Y)/否(N)] <N>: ") { AllowNone = true };
        opts.Keywords.Add("Y", "Y", "是");
        opts.Keywords.Add("N", "N", "否");
        opts.Keywords.Default = "N";
        PromptResult pr = ed.GetKeywords(opts);
        // Only an explicit Y turns labels on; Enter or cancel means no labels.
        return pr.Status == PromptStatus.OK && pr.StringResult == "Y";
    }

    /// <summary>
    /// Run reaches this only when no visible palette exists, so each call builds a fresh palette
    /// and panel around the new result.
    /// </summary>
    private static void ShowEarthworkPanel(EarthworkResult result)
    {
        var panel = new CadQuantityTakeoffToolbox.EarthworkPanel(result);
        _earthworkPanel = panel;
        var palette = new Autodesk.AutoCAD.Windows.PaletteSet("方格网土方 (FGWTF)")
        {
            Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowAutoHideButton
                  | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton
                  | Autodesk.AutoCAD.Windows.PaletteSetStyles.Snappable,
            MinimumSize = new System.Drawing.Size(560, 360),
            Size = new System.Drawing.Size(560, 560),
            DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left
        };
        palette.Add("土方计算", panel);
        // The palette is made visible before it is docked.
        palette.Visible = true;
        palette.Dock = Autodesk.AutoCAD.Windows.DockSides.Left;
        _earthworkPalette = palette;
        // When the panel's handle is destroyed, both statics are cleared, so the next Run
        // calculates again instead of reshowing.
        panel.HandleDestroyed += (_, _) =>
        {
            _earthworkPalette = null;
            _earthworkPanel = null;
        };
    }

    private static ElevationField? BuildPointField(List<SurveyPoint>? pts)
    {
        // Null or empty input gives null; otherwise the points go through a SurveyPointCloud into
        // a GridInterpolator, which converts them to a field.
        if (pts == null || pts.Count == 0) return null;
        return new GridInterpolator(new SurveyPointCloud(pts), 10, 2.0, 0.0).ToField();
    }

    /// <summary>
    /// Returns the typed value, or the default on Enter or cancel; no sign limits are set here, so
    /// slopes may be negative.
    /// </summary>
    private static double PromptDouble(Editor ed, string message, double def)
    {
        var opts = new PromptDoubleOptions(message)
        {
            DefaultValue = def,
            AllowNone = true
        };
        PromptDoubleResult res = ed.GetDouble(opts);
        return res.Status == PromptStatus.OK ? res.Value : def;
    }

}
