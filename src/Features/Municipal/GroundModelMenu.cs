/*
 * Reads elevation data from the user's selection and turns it into a stored terrain. Run asks for
 * entities and feeds each one to GroundEntityReader inside one read transaction. The reader sorts
 * what it finds into contours (lightweight polylines with a single elevation) and scattered points
 * (points, 3D and 2D polyline vertices, numeric texts and attributes), and counts what it rejects.
 * Run then asks for a sampling step, an id and a name, and passes the reader's lists to
 * GroundTinBuilder. Only a successful build is written, through TerrainStore in a second
 * transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Municipal
{
    /// <summary>
    /// 地形子菜单 → 按图纸里的标高数据建地形（DMTJ）。
    ///
    /// 能读什么：等高线（带标高的 LWPOLYLINE / 3D 多段线）、高程点（实体点 / 高程文字 / 标高块属性）。
    /// 建出来的地形存进图纸字典 CADQTO_TERRAINS，供 LDTF 算土方时选用。
    /// </summary>
    internal static class GroundModelMenu
    {
        /// <summary>
        /// Nothing reaches the drawing until the build succeeds, and every prompt cancel returns
        /// early, so an aborted run leaves the terrain store as it was.
        /// </summary>
        [CadCommand("DMTJ")]
        public static void Run()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            var editor = document.Editor;
            var database = document.Database;

            var selectOptions = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择等高线(LWPOLYLINE) / 多段线 / 点 / 高程文字 / 带高程属性的图块：",
                AllowDuplicates = false,
            };
            var selection = editor.GetSelection(selectOptions);
            if (selection.Status != PromptStatus.OK || selection.Value is null)
            {
                editor.WriteMessage("\n没有选择任何图元，已取消\n");
                return;
            }

            var reader = new GroundEntityReader();
            // Reading only opens objects for read; the commit just closes the transaction
            // normally.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId selectedId in selection.Value.GetObjectIds())
                {
                    reader.Read(transaction, selectedId);
                }

                transaction.Commit();
            }

            // WriteSummary fills Notes, so it must run before Notes is printed or the loop below
            // shows nothing.
            reader.WriteSummary(editor);
            foreach (string note in reader.Notes)
            {
                editor.WriteMessage("\n  · " + note + "\n");
            }

            // If no contours and no points were read, the command stops here before asking for the
            // step.
            if (reader.Contours.Count == 0 && reader.Points.Count == 0)
            {
                editor.WriteMessage(
                    "\n所选图元里没有可用的高程数据。\n" +
                    "  需要的是：带标高的 LWPOLYLINE（等高线）、带 Z 的 3D 多段线、POINT 实体、内容是数字的文字，或含数字属性的块。\n" +
                    "  已跳过的图元类型：" + (reader.SkippedTypes.Count == 0 ? "无" : string.Join("、", reader.SkippedTypes)) + "\n");
                return;
            }

            // AskDouble returns NaN when the prompt is cancelled, which the check below treats as
            // a cancel; the range check keeps asking until a value from 0 to 50 is entered.
            double contourStep = AskDouble(editor, "\n等高线采样步长（m）", 2.0,
                value => value >= 0.0 && value <= 50.0, "步长应在 0~50 m（0 = 只取折线顶点）");
            if (double.IsNaN(contourStep))
            {
                return;
            }

            var existing = TerrainStore.ReadAll(database);
            // The default id comes from the count of stored terrains, e.g. two existing records
            // give "T3", moving on while that id is already in use.
            int nextNo = existing.Count + 1;
            while (existing.Any(r => string.Equals(r.Id, "T" + nextNo.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))) nextNo++;
            string defaultId = "T" + nextNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string? id = AskString(editor, "\n地形标识", defaultId);
            // AskString returns null on cancel, and a blank reply is treated the same way.
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            string? name = AskString(editor, "\n地形名称", "地面模型" + (existing.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var options = new GroundBuildOptions { ContourStep = contourStep };
            var build = GroundTinBuilder.Build(name, reader.Contours, reader.Points, options);
            foreach (string note in build.Notes)
            {
                editor.WriteMessage("\n  · " + note + "\n");
            }

            foreach (string warning in build.Warnings)
            {
                editor.WriteMessage("\n⚠ " + warning + "\n");
            }

            // On a failed build the notes and warnings above are still shown, but nothing is
            // stored.
            if (!build.Ok)
            {
                editor.WriteMessage("\n建网失败：" + build.Error + "\n  未写入地形库（不留半成品）\n");
                return;
            }

            var record = TerrainRecord.FromSurface(id, name, build.Surface, build, contourStep);
            try
            {
                // Writing uses its own transaction so a failure here is caught, reported and ends
                // the command without touching the earlier read.
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    TerrainStore.Write(transaction, database, record);
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n写入地形库失败：" + ex.Message + "\n");
                return;
            }

            editor.WriteMessage("\n" + new string('─', 60) + "\n");
            editor.WriteMessage("地形已建：" + build.Describe() + "\n");
            editor.WriteMessage($"  标识 {record.Id}（名称 {record.Name}），已存入 CADQTO_TERRAINS" +
                $"（{record.Vertices.Count} 顶点 / {record.Triangles.Count} 三角面）\n");
            // Coverage below 0.999 gets a warning; for example 0.85 prints as "85%".
            if (build.Coverage < 0.999)
            {
                editor.WriteMessage(
                    $"  覆盖率 {build.Coverage * 100.0:0.#}%：凸包与点位外接框不重合，" +
                    "框内空白处（凹角、漏选区域）没有地形，土方会被记为「地面缺失」\n");
            }

            editor.WriteMessage("  下一步：LDTF → 地面线来源选 T，即可用这张地形算土方\n");
        }

        /// <summary>
        /// AllowSpaces is false, so a space ends the input like Enter, and an empty reply gives the
        /// default value; any status other than OK returns null.
        /// </summary>
        private static string? AskString(Editor editor, string prompt, string defaultValue)
        {
            var options = new PromptStringOptions(prompt)
            {
                AllowSpaces = false,
                UseDefaultValue = true,
                DefaultValue = defaultValue,
            };
            var result = editor.GetString(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            return result.StringResult;
        }

        /// <summary>
        /// Loops until the validator accepts the value or the user cancels; a null validator
        /// accepts anything, and NaN is the only cancel signal.
        /// </summary>
        private static double AskDouble(Editor editor, string prompt, double defaultValue, Func<double, bool>? validate, string error)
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

                editor.WriteMessage("\n" + error);
            }
        }
    }

    /// <summary>
    /// 从所选图元里读出等高线与高程点。
    ///
    /// 块属性也要读：设计图里的高程常被做成块，只读实体的话标高信息会丢。
    /// </summary>
    internal sealed class GroundEntityReader
    {
        /// <summary>
        /// These counters are only reported by WriteSummary: entities that gave no data, texts that
        /// did not parse, zero-elevation contours, and attributes that produced a point.
        /// </summary>
        private int _skippedEntity;
        private int _nonNumericText;
        private int _zeroElevationContour;
        private int _attributeElevation;

        public List<GroundContour> Contours { get; } = new();

        public List<TinVertex> Points { get; } = new();

        public List<string> Notes { get; } = new();

        /// <summary>
        /// Holds unsupported type names plus one marker string for non-numeric text, which
        /// WriteSummary filters back out.
        /// </summary>
        public HashSet<string> SkippedTypes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void Read(Transaction transaction, ObjectId id)
        {
            // openErased is false and forceOpenOnLockedLayer is true, so entities on locked layers
            // are still read.
            var entity = transaction.GetObject(id, OpenMode.ForRead, false, true);
            switch (entity)
            {
                case Polyline polyline:
                    ReadLightweightPolyline(polyline);
                    break;
                case Polyline3d polyline3d:
                    ReadPolyline3d(transaction, polyline3d);
                    break;
                case Polyline2d polyline2d:
                    ReadPolyline2d(transaction, polyline2d);
                    break;
                case DBPoint point:
                    AddPoint(point.Position.X, point.Position.Y, point.Position.Z);
                    break;
                case DBText text:
                    ReadText(text.Position, text.TextString);
                    break;
                case MText text:
                    ReadText(text.Location, text.Text);
                    break;
                case BlockReference block:
                    ReadBlockAttributes(transaction, block);
                    break;
                default:
                    _skippedEntity++;
                    SkippedTypes.Add(entity.GetType().Name);
                    break;
            }
        }

        /// <summary>
        /// Only vertex positions are taken, so arc bulges become straight chords. The whole contour
        /// gets the polyline's single Elevation value.
        /// </summary>
        private void ReadLightweightPolyline(Polyline polyline)
        {
            var contour = new GroundContour
            {
                Elevation = polyline.Elevation,
                Closed = polyline.Closed,
                Source = "LWPOLYLINE(" + polyline.Handle.ToString() + ")",
            };
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                var point = polyline.GetPoint2dAt(i);
                contour.Points.Add(new Point2D(point.X, point.Y));
            }

            // A polyline with fewer than two vertices counts as skipped, but its type is not added
            // to SkippedTypes.
            if (contour.Points.Count < 2)
            {
                _skippedEntity++;
                return;
            }

            // Zero-elevation contours are still kept and are only counted for the warning.
            if (Math.Abs(contour.Elevation) < 1e-9)
            {
                _zeroElevationContour++;
            }

            Contours.Add(contour);
        }

        /// <summary>
        /// A 3D polyline does not become a contour; each vertex becomes its own point with its own
        /// Z. The entity counts as skipped only when it yields no point.
        /// </summary>
        private void ReadPolyline3d(Transaction transaction, Polyline3d polyline3d)
        {
            int before = Points.Count;
            foreach (ObjectId vertexId in polyline3d)
            {
                if (transaction.GetObject(vertexId, OpenMode.ForRead) is PolylineVertex3d vertex)
                {
                    AddPoint(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                }
            }

            if (Points.Count == before)
            {
                _skippedEntity++;
            }
        }

        /// <summary>
        /// Treated like the 3D case: each vertex position becomes a separate point that keeps its
        /// own Z.
        /// </summary>
        private void ReadPolyline2d(Transaction transaction, Polyline2d polyline2d)
        {
            int before = Points.Count;
            foreach (ObjectId vertexId in polyline2d)
            {
                if (transaction.GetObject(vertexId, OpenMode.ForRead) is Vertex2d vertex)
                {
                    AddPoint(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                }
            }

            if (Points.Count == before)
            {
                _skippedEntity++;
            }
        }

        /// <summary>
        /// Each attribute is parsed like a text. A parsed value also raises the attribute counter,
        /// and a failure is counted as non-numeric text by ReadText. A block with no attributes
        /// adds nothing and is not counted as skipped.
        /// </summary>
        private void ReadBlockAttributes(Transaction transaction, BlockReference block)
        {
            foreach (ObjectId attributeId in block.AttributeCollection)
            {
                if (transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute)
                {
                    int before = Points.Count;
                    ReadText(attribute.Position, attribute.TextString);
                    if (Points.Count > before)
                    {
                        _attributeElevation++;
                    }
                }
            }
        }

        /// <summary>
        /// The point takes X and Y from the text position and uses the parsed number as Z; the
        /// text's own Z is ignored.
        /// </summary>
        private void ReadText(Point3d position, string? content)
        {
            if (!TryParseElevation(content, out double elevation))
            {
                _nonNumericText++;
                SkippedTypes.Add("文字内容非数字");
                return;
            }

            AddPoint(position.X, position.Y, elevation);
        }

        /// <summary>
        /// NaN or infinite Z values are dropped without being counted anywhere.
        /// </summary>
        private void AddPoint(double x, double y, double z)
        {
            if (double.IsNaN(z) || double.IsInfinity(z))
            {
                return;
            }

            Points.Add(new TinVertex(x, y, z));
        }

        /// <summary>从文字内容里提取标高：2.5、-1.2、H=3.4、▽5.0 都可以。</summary>
        public static bool TryParseElevation(string? content, out double elevation)
        {
            // Example: "H=3.4m" loses the prefix to give "3.4m", then the trailing m to give
            // "3.4", and parses as 3.4.
            elevation = 0.0;
            string text = (content ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            // 常见标高标注前缀
            foreach (string prefix in new[] { "H=", "H:", "EL=", "EL:", "标高", "▽", "▼", "△" })
            {
                // Only the first matching prefix is removed, so a text like "标高▽2.0" keeps the ▽
                // and fails to parse.
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).Trim();
                    break;
                }
            }

            // 去掉末尾单位（"2.5m" / "2.5米"）
            text = text.TrimEnd('m', 'M', '米', ' ', '。');

            // 全角数字 / 符号
            text = text
                .Replace('．', '.')
                .Replace('－', '-')
                .Replace('＋', '+')
                .Replace("，", string.Empty)
                .Replace(",", string.Empty);

            // Invariant culture makes "." the decimal mark whatever the system locale, and
            // NumberStyles.Float also accepts a sign and exponent forms such as "1e2".
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out elevation))
            {
                return false;
            }

            // Magnitudes above 100000 are rejected, so such a text is counted as non-numeric.
            if (Math.Abs(elevation) > 100_000.0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call appends to Notes rather than replacing it.
        /// </summary>
        public void WriteSummary(Editor editor)
        {
            if (Contours.Count > 0)
            {
                // Min and Max are only safe here because the Count check above guarantees at least
                // one contour.
                double min = System.Linq.Enumerable.Min(Contours, contour => contour.Elevation);
                double max = System.Linq.Enumerable.Max(Contours, contour => contour.Elevation);
                Notes.Add($"等高线 {Contours.Count} 条，标高 {min:0.###}~{max:0.###} m，" +
                    $"总长 {System.Linq.Enumerable.Sum(Contours, contour => contour.Length):0.#} m");
            }

            if (Points.Count > 0)
            {
                Notes.Add($"高程点 {Points.Count} 个");
            }

            if (_attributeElevation > 0)
            {
                Notes.Add($"其中块属性高程 {_attributeElevation} 个");
            }

            if (_zeroElevationContour > 0)
            {
                Notes.Add(
                    $"⚠ {_zeroElevationContour} 条 LWPOLYLINE 的标高为 0 —— " +
                    "若它们是平面图线（不是等高线），请排除后重跑，否则地形会被压到 0 m");
            }

            if (_nonNumericText > 0)
            {
                Notes.Add($"{_nonNumericText} 个文字/属性内容不是数字，已跳过（如标注、编号）");
            }

            if (_skippedEntity > 0)
            {
                // The placeholders are filled with string Replace, and the non-numeric marker is
                // filtered out because those texts already have their own note.
                Notes.Add("{0} 个图元类型不支持，已跳过：{1}".Replace("{0}", _skippedEntity.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("{1}", string.Join("、", System.Linq.Enumerable.Where(SkippedTypes, type => type != "文字内容非数字"))));
            }
        }

        /// <summary>
        /// Only delegates to WriteSummary, so it appends the same notes again if WriteSummary has
        /// already been called.
        /// </summary>
        public void Finish(Editor editor)
        {
            WriteSummary(editor);
        }
    }
}
