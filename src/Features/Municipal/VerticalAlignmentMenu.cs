/*
 * Collects a start station and elevation, a text list of grade-change points, an end extension and
 * a sampling interval. It parses the list with TryParsePis and hands everything to
 * VerticalAlignment.FromPi. Drawing scales are asked only after the profile is built. The sampled
 * profile is then drawn as a flat 3D polyline from a picked corner, with a vertical line at each
 * grade-change point, and the station table is written to CSV. TryParsePis does not touch the
 * editor, so it works on text alone.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// <para>纵断面生成。输入一串变坡点（桩号、高程、竖曲线半径），
/// 用 <see cref="VerticalAlignment"/> 算出竖曲线，画一条 POLYLINE3D 纵断面线 + 每个变坡点的垂直指示线，
/// 并把逐桩采样点写成一个 CSV 文件。</para>
/// </summary>
internal static class VerticalAlignmentMenu
{
    [CadCommand("ZQX")]
    public static void Run()
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var editor = document.Editor;

        // ---- 输入：起点桩号、起点高程、变坡点串 ----
        var startStation = AskDouble(editor, "\n起点桩号（m）", 0, value => true, null);
        if (double.IsNaN(startStation))
        {
            return;
        }

        var startElevation = AskDouble(editor, "\n起点高程（m）", 100, value => true, null);
        if (double.IsNaN(startElevation))
        {
            return;
        }

        // Spaces are not allowed in this input, so the list must be typed without them. Pressing
        // Enter takes the example from the prompt.
        var piText = AskString(editor, "\n变坡点串（桩号,高程,半径;… 例 300,103,5000;700,101,0）", "300,103,5000;700,101,0");
        if (piText is null)
        {
            return;
        }

        if (!TryParsePis(piText, out var pis, out var piError))
        {
            editor.WriteMessage($"\n解析失败：{piError}");
            return;
        }

        var extendStation = AskDouble(editor, "\n末端延伸长度（m）", 0, value => value >= 0, "不能为负");
        if (double.IsNaN(extendStation))
        {
            return;
        }

        var interval = AskDouble(editor, "\n采样间距（m）", 20, value => value > 0.05, "间距至少 0.05 m");
        if (double.IsNaN(interval))
        {
            return;
        }

        // ---- 建线 + 绘图 ----
        var alignment = VerticalAlignment.FromPi(startStation, startElevation, pis, extendStation, out var message);
        if (alignment is null)
        {
            editor.WriteMessage($"\n生成失败：{message}");
            return;
        }

        var horizontalScale = AskDouble(editor, "\n横向比例（1 m 桩号对应绘图单位）", 0.1, value => value > 0, "必须大于 0");
        if (double.IsNaN(horizontalScale))
        {
            return;
        }

        var verticalScale = AskDouble(editor, "\n纵向比例（1 m 高程对应绘图单位）", 5, value => value > 0, "必须大于 0");
        if (double.IsNaN(verticalScale))
        {
            return;
        }

        var origin = editor.GetPoint("\n指定纵断面图左下角位置");
        if (origin.Status != PromptStatus.OK)
        {
            return;
        }

        var samples = alignment.Sample(interval, true);
        // The lowest sampled elevation maps to the picked corner's Y, so the profile always rises
        // from the bottom edge of the drawing area.
        var minElevation = samples.Min(s => s.Item2);

        using (var tr = document.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);

            // 纵断面线（Polyline3d），按输入的横向/纵向比例绘制。
            var layer = EnsureLayer(tr, document.Database, "CADQTO-线路-纵断面", colorIndex: 5);

            var polyline = new Polyline3d();
            polyline.SetDatabaseDefaults();
            polyline.Layer = layer;
            foreach (var (station, elevation) in samples)
            {
                // Example: start station 0, horizontal scale 0.1, vertical scale 5 and minimum
                // elevation 100. A sample at station 300 with elevation 103 lands 30 units right
                // of the corner and 15 units above it.
                var x = origin.Value.X + (station - startStation) * horizontalScale;
                var y = origin.Value.Y + (elevation - minElevation) * verticalScale;
                // Vertices are placed at Z 0, so the 3D polyline lies flat in the drawing plane.
                polyline.AppendVertex(new PolylineVertex3d(new Point3d(x, y, 0)));
            }

            space.AppendEntity(polyline);
            tr.AddNewlyCreatedDBObject(polyline, true);

            // 每个变坡点垂直指示线，便于审图。
            foreach (var vc in alignment.Curves)
            {
                // Each line runs from the corner's Y up to the curve's Elevation, using the same
                // scales as the profile line.
                var x = origin.Value.X + (vc.Station - startStation) * horizontalScale;
                var y = origin.Value.Y + (vc.Elevation - minElevation) * verticalScale;
                var line = new Line(new Point3d(x, origin.Value.Y, 0), new Point3d(x, y, 0));
                line.SetDatabaseDefaults();
                line.Layer = layer;
                space.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }

            tr.Commit();
        }

        foreach (var line in alignment.Describe())
        {
            editor.WriteMessage($"\n{line}");
        }

        // The table uses the sampling interval in metres, the same value used for drawing.
        var tableFile = WriteStationTable(alignment, interval);
        editor.WriteMessage($"\n逐桩高程表：{tableFile}");
        editor.WriteMessage($"\n生成 {samples.Count} 个采样点\n");
    }

    /// <summary>
    /// 逐桩高程表写 UTF-8（含 BOM）CSV，结果不只留在 CAD 里。
    /// </summary>
    private static string WriteStationTable(VerticalAlignment profile, double interval)
    {
        // Returns either the file path or a failure note, so the caller prints both the same way.
        // The file name is timestamped to the second, and any exception becomes the returned text.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(folder);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var file = Path.Combine(folder, $"纵曲线逐桩高程_{stamp}.csv");
            // UTF-8 with BOM（Excel 可直接打开）。
            File.WriteAllText(file, profile.DescribeStations(interval), new System.Text.UTF8Encoding(true));
            return file;
        }
        catch (Exception ex)
        {
            return $"（写文件失败：{ex.Message}）";
        }
    }

    /// <summary>
    /// Parses text such as "300,103,5000;700,101,0" into two points: station 300, elevation 103,
    /// radius 5000, and station 700, elevation 101, radius 0. It stops at the first bad segment and
    /// fills error with that segment's 1-based position. In that case pis still holds the points
    /// parsed before it.
    /// </summary>
    internal static bool TryParsePis(string text, out List<VerticalPi> pis, out string? error)
    {
        pis = new List<VerticalPi>();
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "变坡点串为空";
            return false;
        }

        // 每段「桩号,高程,半径」，分号/全角分号分隔；半径可省（0 = 直线连接）。
        var parts = text.Split([';', '；'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            // Empty fields are dropped too, so "300,,103" reads as station 300, elevation 103.
            // Fields past the third are ignored.
            var fields = parts[i].Split([',', '，'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2)
            {
                error = $"第 {i + 1} 段「{parts[i].Trim()}」格式应为 桩号,高程[,半径]";
                return false;
            }

            // Invariant culture means only a dot works as the decimal mark.
            if (!double.TryParse(fields[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var station))
            {
                error = $"第 {i + 1} 段桩号「{fields[0].Trim()}」不是数字";
                return false;
            }

            if (!double.TryParse(fields[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var elevation))
            {
                error = $"第 {i + 1} 段高程「{fields[1].Trim()}」不是数字";
                return false;
            }

            var radius = 0.0;
            // When the third field is missing, radius stays 0.
            if (fields.Length >= 3 && !double.TryParse(fields[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
            {
                error = $"第 {i + 1} 段竖曲线半径「{fields[2].Trim()}」不是数字";
                return false;
            }

            // Only negative values are rejected here, so zero passes.
            if (radius < 0)
            {
                error = $"第 {i + 1} 段竖曲线半径不能为负";
                return false;
            }

            pis.Add(new VerticalPi(station, elevation, radius));
        }

        // This is reached when the text holds only separators, such as ";;".
        if (pis.Count == 0)
        {
            error = "没有解析出任何变坡点";
            return false;
        }

        return true;
    }

    private static string EnsureLayer(Transaction tr, Database database, string name, short colorIndex)
    {
        var layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(name))
        {
            return name;
        }

        // The table is upgraded to write only when a new layer is needed, and an existing layer
        // keeps its colour.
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

    /// <summary>
    /// Loops until the value passes validate or the prompt is cancelled. A cancel yields NaN, which
    /// every caller tests.
    /// </summary>
    private static double AskDouble(Editor editor, string prompt, double defaultValue, Func<double, bool> validate, string? error)
    {
        while (true)
        {
            var options = new PromptDoubleOptions(prompt)
            {
                DefaultValue = defaultValue,
                UseDefaultValue = true,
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

    private static string? AskString(Editor editor, string prompt, string defaultValue)
    {
        var options = new PromptStringOptions(prompt)
        {
            DefaultValue = defaultValue,
            UseDefaultValue = true,
            AllowSpaces = false,
        };

        var result = editor.GetString(options);
        // A cancel returns null, and pressing Enter accepts the default string.
        return result.Status != PromptStatus.OK ? null : result.StringResult;
    }
}
