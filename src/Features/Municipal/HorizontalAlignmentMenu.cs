/*
 * Reads the vertex positions of one chosen 2D polyline. The first vertex is the start point, the
 * inner vertices become intersection points that all share one radius and one spiral length, and
 * the last vertex only sets the final direction. HorizontalAlignment.FromPi builds the alignment,
 * which is then sampled by chord tolerance. The result is drawn as a bulged polyline, with an
 * optional spline and with markers at each curve's main points, printed, and written to a CSV
 * table. Vertices are read in one transaction and all drawing happens in a second one, so nothing
 * is written when input or alignment building fails.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// <para>平曲线生成。选一条已经画好的导线多段线，同一圆曲线半径和同一缓和曲线长应用到每个有曲线的 PI，
/// 连续线路一次算出（<see cref="HorizontalAlignment.FromPi"/>），按弧线精度离散化写到 <c>CADQTO-线路-平曲线</c>。</para>
/// </summary>
internal static class HorizontalAlignmentMenu
{
    [CadCommand("HPQX")]
    public static void Run()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var editor = document.Editor;
        var polylineId = ObjectId.Null;

        // A pre-selection is used only when it holds exactly one object. Its type is not checked
        // here, so the read transaction below rejects a non-polyline with a message.
        var selection = editor.SelectImplied();
        if (selection.Status == PromptStatus.OK && selection.Value is { Count: 1 })
        {
            polylineId = selection.Value[0].ObjectId;
            // 清掉隐含选择，避免被下一条命令误用。
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
        }
        else
        {
            var entityOptions = new PromptEntityOptions("\n选择导线多段线（顶点即交点 PI，至少 3 个顶点）");
            entityOptions.SetRejectMessage("\n只能选二维多段线");
            entityOptions.AddAllowedClass(typeof(Polyline), false);
            var entity = editor.GetEntity(entityOptions);
            if (entity.Status != PromptStatus.OK)
            {
                return;
            }

            polylineId = entity.ObjectId;
        }

        var vertices = new List<Pt2>();
        using (var tr = document.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(polylineId, OpenMode.ForRead) is not Polyline line)
            {
                editor.WriteMessage("\n选中的对象不是多段线");
                return;
            }

            // Only vertex positions are copied and existing bulges and widths are ignored, so an
            // arc segment in the traverse counts as a straight leg.
            for (var i = 0; i < line.NumberOfVertices; i++)
            {
                var vertex = line.GetPoint2dAt(i);
                vertices.Add(new Pt2(vertex.X, vertex.Y));
            }

            tr.Commit();
        }

        // Three vertices are the minimum: the start point, one intersection, and a direction point
        // that fixes the outgoing tangent.
        if (vertices.Count < 3)
        {
            editor.WriteMessage($"\n导线只有 {vertices.Count} 个顶点：至少需要 起点 + 一个交点 + 一个定向点");
            return;
        }

        // ---- 参数：半径（同一值应用到所有 PI） ----
        var radius = AskDouble(editor, "\n圆曲线半径 R", 500, value => value > 0, "半径必须大于 0");
        if (double.IsNaN(radius))
        {
            return;
        }

        var spiralLength = AskDouble(editor, "\n缓和曲线长 Ls（0 = 不设缓和曲线）", 80, value => value >= 0, "长度不能为负");
        if (double.IsNaN(spiralLength))
        {
            return;
        }

        var tolerance = AskDouble(editor, "\n折线逼近容差（mm，越小越密）", 1, value => value > 0 && value <= 100, "容差应在 0～100 mm");
        if (double.IsNaN(tolerance))
        {
            return;
        }

        var maxSegment = AskDouble(editor, "\n直线段最大段长（m）", 20, value => value > 0.1, "至少 0.1 m");
        if (double.IsNaN(maxSegment))
        {
            return;
        }

        var startStation = AskDouble(editor, "\n起点桩号（m）", 0, _ => true, null);
        if (double.IsNaN(startStation))
        {
            return;
        }

        // 可同时生成一条样条显示线——只用于出图观感；几何数据永远用 Polyline。
        var drawSpline = AskKeyword(editor, "\n同时生成样条显示线（仅用于出图观感）") == "Y";

        // Tolerance is entered in millimetres and segment length in metres, and both are converted
        // to model units. At 0.001 m per unit, 1 mm becomes 1 unit and 20 m becomes 20000 units.
        var metersPerUnit = TakeoffUnits.MetersPerUnit((int)document.Database.Insunits);
        var toleranceModelUnits = tolerance / 1000.0 / metersPerUnit;
        var maxSegmentModelUnits = maxSegment / metersPerUnit;

        // 起始方位角：导线第一个顶点→第二个顶点的方位。
        var alignmentAzimuth = AlignmentMath.AzimuthBetween(vertices[0], vertices[1]);
        // A NaN azimuth is treated as the first two vertices coinciding.
        if (double.IsNaN(alignmentAzimuth))
        {
            editor.WriteMessage("\n导线前两个顶点重合，无法确定起始方位角");
            return;
        }

        var pis = new List<AlignmentPi>();
        // Every vertex after the first becomes a PI. The last one gets zero radius and zero spiral
        // length, so the alignment ends on a tangent toward it. With 4 vertices, vertices 1 and 2
        // carry curves and vertex 3 only fixes the direction.
        for (var i = 1; i < vertices.Count; i++)
        {
            var lastPi = i == vertices.Count - 1;
            pis.Add(new AlignmentPi(vertices[i], lastPi ? 0 : radius, lastPi ? 0 : spiralLength));
        }

        var alignment = HorizontalAlignment.FromPi(startStation, vertices[0], alignmentAzimuth, pis, 0, out var message);
        if (alignment is null)
        {
            editor.WriteMessage($"\n生成失败：{message}");
            return;
        }

        // Each sample pairs a station (Item1) with a point (Item2.Point). The tolerance and the
        // segment limit are passed in model units.
        var samples = alignment.SampleByTolerance(toleranceModelUnits, maxSegmentModelUnits, true);

        // ---- 写图：线路层 + 圆圈/文字标主点（ZH/HY/QZ/YH/HZ）----
        var polylineHandle = ObjectId.Null;
        using (var tr = document.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
            var layer = EnsureLayer(tr, document.Database, "CADQTO-线路-平曲线", colorIndex: 3);

            var output = new Polyline();
            output.SetDatabaseDefaults();
            output.Layer = layer;
            output.Elevation = 0;

            // 每段的凸度由该段起点、中点（按桩号取线路上的点）和终点算出。
            for (var i = 0; i < samples.Count; i++)
            {
                var bulge = 0.0;
                // A bulge stored on a vertex applies to the segment leaving that vertex, so the
                // last vertex keeps zero.
                if (i + 1 < samples.Count)
                {
                    var start = samples[i];
                    var end = samples[i + 1];
                    // The middle point is taken on the alignment at the mean station, not halfway
                    // along the chord, so a segment lying on a curve gets a non-zero bulge.
                    var mid = alignment.PointAt((start.Item1 + end.Item1) / 2);
                    bulge = AlignmentMath.BulgeOf(start.Item2.Point, mid, end.Item2.Point);
                }

                output.AddVertexAt(i, new Point2d(samples[i].Item2.Point.X, samples[i].Item2.Point.Y), bulge, 0, 0);
            }

            space.AppendEntity(output);
            tr.AddNewlyCreatedDBObject(output, true);
            // The handle is kept so it can be reported at the end.
            polylineHandle = output.ObjectId;

            // 同一组点另生成一条样条显示线（位置一致，只改图层）。
            if (drawSpline && samples.Count >= 3)
            {
                var points = new Point3dCollection();
                foreach (var sample in samples)
                {
                    points.Add(new Point3d(sample.Item2.Point.X, sample.Item2.Point.Y, 0));
                }

                // 拟合容差与折线逼近容差相同。
                var spline = new Spline(points, false, KnotParameterizationEnum.Chord, 3, toleranceModelUnits);
                spline.SetDatabaseDefaults();
                spline.Layer = EnsureLayer(tr, document.Database, "CADQTO-线路-平曲线显示", colorIndex: 4);
                space.AppendEntity(spline);
                tr.AddNewlyCreatedDBObject(spline, true);
            }

            var majorLayer = EnsureLayer(tr, document.Database, "CADQTO-线路-主点", colorIndex: 1);
            // Tangent-only entries are skipped. Each curve gets five markers, and stations are
            // printed only at ZH and HZ.
            foreach (var curve in alignment.Curves)
            {
                if (!curve.HasCurve)
                {
                    continue;
                }

                // 主点直接用已经算出来的 ZH/HY/QZ/YH/HZ 坐标标出，让「设计↔绘图」错位一眼可见。
                AddMarker(tr, space, curve.Zh, $"ZH {AlignmentMath.FormatStation(curve.StationZh)}", majorLayer);
                AddMarker(tr, space, curve.Hy, $"HY", majorLayer);
                AddMarker(tr, space, curve.Qz, $"QZ", majorLayer);
                AddMarker(tr, space, curve.Yh, $"YH", majorLayer);
                AddMarker(tr, space, curve.Hz, $"HZ {AlignmentMath.FormatStation(curve.StationHz)}", majorLayer);
            }

            tr.Commit();
        }

        foreach (var line in alignment.Describe())
        {
            editor.WriteMessage($"\n{line}");
        }

        // The interval passed here is the maximum segment length in model units, matching the stations.
        // The returned string is either the file path or a failure note, and both are printed the
        // same way.
        var tableFile = WriteStationTable(alignment, maxSegmentModelUnits);
        editor.WriteMessage($"\n逐桩坐标表：{tableFile}");

        // TightestSegment works in model units, so multiplying by metersPerUnit reports the
        // spacing in metres.
        var finest = alignment.TightestSegment(toleranceModelUnits, maxSegmentModelUnits) * metersPerUnit;
        editor.WriteMessage(
            $"\n生成 {samples.Count} 个采样点（最密处每 {finest:0.###} m 一点），" +
            $"折线偏差 ≤ {tolerance:0.##} mm，句柄 {polylineHandle.Handle}\n");
    }

    /// <summary>逐桩坐标表——<see cref="VerticalAlignmentMenu.WriteStationTable"/>的平面版。</summary>
    private static string WriteStationTable(HorizontalAlignment alignment, double interval)
    {
        // The timestamp has one-second resolution, so two runs within the same second use the same
        // file name. Any exception becomes the returned text instead of propagating, so a failed
        // export never aborts the command after drawing.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(folder);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var file = Path.Combine(folder, $"平曲线逐桩坐标_{stamp}.csv");
            // UTF-8 with BOM（Excel 可直接打开）。
            File.WriteAllText(file, alignment.DescribeStations(interval), new System.Text.UTF8Encoding(true));
            return file;
        }
        catch (Exception ex)
        {
            return $"（写文件失败：{ex.Message}）";
        }
    }

    /// <summary>主点标记：一个小圆圈 + 桩号文字。</summary>
    private static void AddMarker(Transaction tr, BlockTableRecord space, Pt2 point, string text, string layer)
    {
        // Circle radius, text offset and text height are fixed model-unit values and do not follow
        // the drawing unit.
        var circle = new Circle(new Point3d(point.X, point.Y, 0), Vector3d.ZAxis, 0.5);
        circle.SetDatabaseDefaults();
        circle.Layer = layer;
        space.AppendEntity(circle);
        tr.AddNewlyCreatedDBObject(circle, true);

        var label = new DBText
        {
            Position = new Point3d(point.X + 0.8, point.Y + 0.8, 0),
            Height = 1.6,
            TextString = text,
        };
        label.SetDatabaseDefaults();
        label.Layer = layer;
        space.AppendEntity(label);
        tr.AddNewlyCreatedDBObject(label, true);
    }

    /// <summary>
    /// Opens the layer table for read and upgrades it only when a layer must be added. An existing
    /// layer is returned unchanged and keeps its own colour.
    /// </summary>
    private static string EnsureLayer(Transaction tr, Database database, string name, short colorIndex)
    {
        var layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(name))
        {
            return name;
        }

        layerTable.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
        };
        layerTable.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return name;
    }

    /// <summary>Y/N 式关键词，直接回车取 N。</summary>
    private static string? AskKeyword(Editor editor, string prompt)
    {
        var options = new PromptKeywordOptions(prompt);
        options.Keywords.Add("Y", "Y", "是");
        options.Keywords.Add("N", "N", "否");
        options.Keywords.Default = "N";
        options.AllowNone = true;
        var result = editor.GetKeywords(options);
        // A cancel returns null, which the caller treats the same as anything other than Y.
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }

        return string.IsNullOrEmpty(result.StringResult) ? "N" : result.StringResult;
    }

    /// <summary>
    /// Repeats the prompt until the value passes validate or the user cancels. Cancel returns NaN
    /// so callers can test with double.IsNaN, and Enter takes the default because UseDefaultValue
    /// is set.
    /// </summary>
    private static double AskDouble(Editor editor, string prompt, double defaultValue, Func<double, bool> validate, string? error)
    {
        while (true)
        {
            var options = new PromptDoubleOptions(prompt)
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
                AllowNone = false,
            };

            var result = editor.GetDouble(options);
            if (result.Status != PromptStatus.OK)
            {
                return double.NaN;
            }

            if (validate is null || validate(result.Value))
            {
                return result.Value;
            }

            editor.WriteMessage($"\n{error}");
        }
    }
}
