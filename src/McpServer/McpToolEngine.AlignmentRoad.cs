/*
 * Implements the alignment tools for road earthwork quantities, design-rule checks, and
 * cross-section and profile sheet drawing. Each handler takes the same path: it resolves the
 * stored alignment, reads a section template and a ground function, and then runs the earthwork or
 * drawing code. The ground function is a (station, offset) → elevation delegate built in one of
 * three modes; only the terrain-model mode reads the drawing's stored terrains. Any failure
 * returns an AlignmentError result at once, so later steps can rely on earlier outputs. The
 * drawing tools commit a DrawingSheet through WriteDrawingSheet in one transaction, and the
 * smaller helpers parse or serialize ditch, retaining-wall and pavement settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Municipal;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        /// <summary>
        /// Builds earthwork quantities section by section. Each early return sends back the error
        /// of the step that failed, so the code after each check can rely on record, horizontal,
        /// template and groundAt being set.
        /// </summary>
        private object AlignmentEarthwork(JsonElement args)
        {
            AlignmentRecord record;
            HorizontalAlignment horizontal;
            VerticalAlignment vertical;
            string error;
            // The out values are read only after ResolveAlignment returns non-null; on failure,
            // error carries the message to return.
            if (ResolveAlignment(args, out record, out horizontal, out vertical, out error) == null)
            {
                return AlignmentError(error);
            }

            RoadSectionTemplate template = ReadSectionTemplate(args);
            // ReadSectionTemplate returns null only for a non-positive half_width, which is why
            // this message is fixed.
            if (template == null)
            {
                return AlignmentError("half_width 必须大于 0");
            }

            string groundMode;
            string terrainId;
            string groundError;
            // groundAt maps (station, offset) to a ground elevation; a null result means
            // groundError holds the reason.
            Func<double, double, double> groundAt = ReadGroundFunction(args, horizontal, out groundMode, out terrainId, out groundError);
            if (groundAt == null)
            {
                return AlignmentError(groundError);
            }

            double interval = GetD(args, "interval", 20);

            CrossSectionProfile crossSections = null;
            // Any non-zero ignore_superelevation leaves crossSections null, and the reply then
            // shows 0 superelevation curves and an empty warning list. Unlike
            // AlignmentSectionDraw, a profile whose HasAny is false is still passed on here.
            if (AlignmentInt(args, "ignore_superelevation", 0) == 0)
            {
                crossSections = record.BuildCrossSections(horizontal,
                    template.CrownSlope, template.HalfWidth);
            }
            RoadExtras extras = record.BuildRoadExtras();

            RoadEarthworkResult result = RoadEarthwork.Run(template, horizontal, vertical,
                groundAt, interval, record.CreateConverter(),
                crossSections, extras);

            // The limit caps only the listed rows; totals always cover every row in the result.
            // With 350 rows and the default 200, the reply lists 200 items and truncated is true.
            int limit = AlignmentInt(args, "limit", 200);
            var items = new List<Dictionary<string, object>>();
            foreach (RoadEarthworkRow row in result.Rows.Take(limit))
            {
                items.Add(new Dictionary<string, object>
                {
                    ["station"] = row.Station,
                    ["fill_area"] = row.FillArea,
                    ["cut_area"] = row.CutArea,
                    ["fill_volume"] = row.FillVolume,
                    ["cut_volume"] = row.CutVolume,
                    ["cumulative_fill"] = row.CumulativeFill,
                    ["cumulative_cut"] = row.CumulativeCut,
                    ["truncated"] = row.Truncated,
                    ["ditch_cut_area"] = row.DitchCutArea,
                    ["ditch_cut_volume"] = row.DitchCutVolume,
                    ["wall_segment_length"] = row.WallSegmentLength,
                    ["pavement_volume"] = row.PavementVolume,
                    ["left_width"] = row.LeftWidth,
                    ["right_width"] = row.RightWidth,
                    ["left_wall"] = row.LeftWall,
                    ["right_wall"] = row.RightWall
                });
            }

            // ground_mode reads "tin" whenever terrainId is set, which happens only after a
            // successful terrain lookup, so a caller's "TIN" comes back as "tin".
            // pavement_thickness comes from the first section, or is 0 when there are none.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["length"] = result.Length,
                ["sections"] = result.Sections.Count,
                ["ground_mode"] = terrainId != null ? "tin" : groundMode,
                ["terrain_id"] = terrainId,
                ["missing_ground_sections"] = result.MissingGroundSections,
                ["total_fill"] = result.TotalFill,
                ["total_cut"] = result.TotalCut,
                ["ditch_cut"] = result.TotalDitchCut,
                ["total_cut_with_ditch"] = result.TotalCutWithDitch,
                ["wall_length"] = result.TotalWallLength,
                ["pavement_volume"] = result.PavementVolume,
                ["pavement_thickness"] = result.Sections.Count == 0 ? 0.0 : result.Sections[0].PavementThickness,
                ["ditch_enabled"] = extras.HasDitch,
                ["retaining_wall_count"] = extras.RetainingWalls?.Count ?? 0,
                ["net_balance"] = result.NetBalance,
                ["template"] = template.Describe(),
                ["extras"] = extras.Describe(),
                ["superelevation_curves"] = crossSections == null ? 0 : crossSections.CurveIndices.Count(),
                ["superelevation_warnings"] = crossSections == null ? new List<string>() : new List<string>(crossSections.Warnings),
                ["warnings"] = result.Warnings,
                ["count"] = items.Count,
                ["truncated"] = result.Rows.Count > items.Count,
                ["items"] = items
            };
        }

        /// <summary>
        /// Runs the design rules for one design speed. Speed is checked before DesignCheck.Run, and
        /// an ArgumentException from the run becomes an error reply instead of escaping the tool
        /// call.
        /// </summary>
        private object AlignmentCheck(JsonElement args)
        {
            AlignmentRecord record;
            HorizontalAlignment horizontal;
            VerticalAlignment vertical;
            string error;
            if (ResolveAlignment(args, out record, out horizontal, out vertical, out error) == null)
            {
                return AlignmentError(error);
            }

            // The default speed is 80 km/h when the caller omits speed.
            double speed = GetD(args, "speed", 80);
            if (!DesignCheck.IsSupportedSpeed(speed))
            {
                // The received speed is echoed with invariant culture and "0.##", so 75.5 prints
                // as "75.5" whatever the machine locale.
                return AlignmentError("speed 只支持 40 / 60 / 80 / 100 / 120 km/h，收到 " +
                    speed.ToString("0.##", CultureInfo.InvariantCulture));
            }

            DesignCheckResult result;
            try
            {
                result = DesignCheck.Run(horizontal, vertical, speed);
            }
            catch (ArgumentException ex)
            {
                return AlignmentError(ex.Message);
            }

            var items = new List<Dictionary<string, object>>();
            // Only the item list is capped; count and the severity totals below are based on every
            // issue.
            int limit = AlignmentInt(args, "limit", 500);
            foreach (CheckIssue issue in result.Issues.Take(limit))
            {
                items.Add(new Dictionary<string, object>
                {
                    ["rule_id"] = issue.RuleId,
                    ["rule_name"] = issue.RuleName,
                    ["severity"] = issue.Severity.ToString().ToLowerInvariant(),
                    ["severity_text"] = issue.SeverityName,
                    ["station"] = issue.Station,
                    ["station_text"] = AlignmentMath.FormatStation(issue.Station),
                    ["actual"] = issue.Actual,
                    ["limit"] = issue.Limit,
                    ["unit"] = issue.Unit,
                    ["clause"] = issue.Clause,
                    ["message"] = issue.Message
                });
            }

            // csv_path 可选
            string csvPath = GetS(args, "csv_path", "");
            // A blank or whitespace csv_path skips the export. When a path is given and writing
            // fails, the whole call returns an error even though the checks themselves succeeded.
            if (!string.IsNullOrWhiteSpace(csvPath))
            {
                try
                {
                    string dir = System.IO.Path.GetDirectoryName(csvPath);
                    // GetDirectoryName gives an empty string for a bare file name such as
                    // "out.csv", so no directory is created and the file is written relative to
                    // the current directory.
                    if (!string.IsNullOrEmpty(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    // UTF8Encoding(true) writes a byte-order mark at the start of the file before
                    // the CSV text.
                    System.IO.File.WriteAllText(csvPath, DesignCheck.BuildCsv(result), new System.Text.UTF8Encoding(true));
                }
                catch (Exception ex)
                {
                    return AlignmentError("写 CSV 失败：" + ex.GetType().Name + "：" + ex.Message);
                }
            }

            // horizontal_curves counts only curves whose HasCurve is true. vertical_curves is 0
            // when there is no vertical alignment. count is the full issue count, not the number
            // of listed items.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["name"] = record.Name,
                ["design_speed"] = result.DesignSpeed,
                ["length"] = horizontal.TotalLength,
                ["horizontal_curves"] = horizontal.Curves.Count(curve => curve.HasCurve),
                ["vertical_curves"] = vertical == null ? 0 : vertical.Curves.Count(curve => curve.HasCurve),
                ["count"] = result.Issues.Count,
                ["error_count"] = result.ErrorCount,
                ["warning_count"] = result.WarningCount,
                ["info_count"] = result.InfoCount,
                ["has_error"] = result.HasError,
                ["pending_rules"] = result.PendingRules,
                ["csv_path"] = string.IsNullOrWhiteSpace(csvPath) ? null : csvPath,
                ["summary"] = result.Summary(),
                ["truncated"] = result.Issues.Count > items.Count,
                ["items"] = items
            };
        }

        /// <summary>
        /// 解析地面模型：显式 terrain_id 优先；没指定就在图里找唯一一份命名词典。
        /// 有几份的时候不猜——选错地面会把整条线的土方算错，宁可报错让调用方说清。
        /// </summary>
        private static GroundModel ResolveGroundModel(JsonElement args,
            HorizontalAlignment horizontal, out string terrainId, out string error)
        {
            // Both outs are set before any check, so every early return leaves terrainId null and
            // only the failing branch sets error.
            terrainId = null;
            error = null;
            Database db = AlignmentDatabase();
            if (db == null)
            {
                error = "没有打开的文档";
                return null;
            }
            if (horizontal == null)
            {
                error = "缺少平曲线";
                return null;
            }

            string requestedId = GetS(args, "terrain_id", "");
            TerrainRecord record;
            // Without terrain_id, exactly one stored terrain must exist. With zero or several, the
            // call fails, and the several-terrain message lists every available id.
            if (string.IsNullOrWhiteSpace(requestedId))
            {
                var all = TerrainStore.ReadAll(db);
                if (all.Count == 0)
                {
                    error = "本图还没有地面模型：先跑 DMTJ 建一张，或用 terrain_put 写入点位";
                    return null;
                }
                if (all.Count > 1)
                {
                    error = "本图有 " + all.Count + " 张地面模型，请用 terrain_id 指定：" +
                        string.Join("、", all.Select(item => item.Id));
                    return null;
                }
                record = all[0];
            }
            else if (!TerrainStore.TryRead(db, requestedId, out record, out error))
            {
                return null;
            }

            TinSurface tin = record.ToSurface();
            // A record whose surface is missing or has no triangles is rejected here, so
            // GroundModel.FromTin is only reached with a triangulated surface.
            if (tin == null || tin.Triangles.Count == 0)
            {
                error = "地形 " + record.Id + " 里没有三角面（数据不完整），请重跑 DMTJ 重新建网";
                return null;
            }

            // terrainId is set only after the surface is known to be usable; callers treat a
            // non-null terrainId as proof that tin mode succeeded.
            terrainId = record.Id;
            return GroundModel.FromTin(tin, horizontal, null, record.Id);
        }

        /// <summary>
        /// Percent inputs are divided by 100, so crown_slope_pct = 2 becomes 0.02. fill_slope and
        /// cut_slope are taken as given, with no conversion.
        /// </summary>
        private static RoadSectionTemplate ReadSectionTemplate(JsonElement args)
        {
            var template = new RoadSectionTemplate
            {
                HalfWidth = GetD(args, "half_width", 5),
                CrownSlope = GetD(args, "crown_slope_pct", 2) / 100.0,
                ShoulderWidth = GetD(args, "shoulder_width", 1),
                ShoulderSlope = GetD(args, "shoulder_slope_pct", 3) / 100.0,
                FillSlope = GetD(args, "fill_slope", 1.5),
                CutSlope = GetD(args, "cut_slope", 1.0)
            };

            // Only HalfWidth is validated; every other field passes through unchecked, negative
            // values included.
            return template.HalfWidth > 0 ? template : null;
        }

        /// <summary>
        /// Reads one ditch from the element it is given, not from the top-level args, so each field
        /// falls back to its default when absent.
        /// </summary>
        private static RoadDitch ReadDitch(JsonElement element)
        {
            return new RoadDitch
            {
                Shape = ParseDitchShape(GetS(element, "shape", "trapezoid")),
                BottomWidth = GetD(element, "bottom_width", 0.6),
                Depth = GetD(element, "depth", 0.6),
                InnerSlope = GetD(element, "inner_slope", 1),
                OuterSlope = GetD(element, "outer_slope", 1),
                ShoulderGap = GetD(element, "shoulder_gap", 0)
            };
        }

        private static DitchShape ParseDitchShape(string text)
        {
            // Input is null-safe, trimmed and lower-cased, so " Rectangle " matches. Any text that
            // matches no case, "0" included, falls back to Trapezoid instead of failing.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "rectangle":
                case "矩形":
                    return DitchShape.Rectangle;
                case "2":
                case "triangle":
                case "三角形":
                    return DitchShape.Triangle;
                default:
                    return DitchShape.Trapezoid;
            }
        }

        /// <summary>
        /// Missing stations default to 0 and height to 0, so a wall given only a side comes out
        /// with zero length and height.
        /// </summary>
        private static RetainingWallRecord ReadRetainingWall(JsonElement element)
        {
            return new RetainingWallRecord
            {
                FromStation = GetD(element, "from_station", 0),
                ToStation = GetD(element, "to_station", 0),
                Side = ParseWallSide(GetS(element, "side", "both")),
                WallType = ParseWallType(GetS(element, "wall_type", "vertical")),
                TopWidth = GetD(element, "top_width", 1),
                Height = GetD(element, "height", 0),
                FoundationDepth = GetD(element, "foundation_depth", 0.5),
                FoundationProjection = GetD(element, "foundation_projection", 0)
            };
        }

        private static WallSide ParseWallSide(string text)
        {
            // "-1" and "1" select left and right. Anything else, including typos, means both
            // sides.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left":
                case "-1":
                case "左侧":
                case "左":
                    return WallSide.Left;
                case "right":
                case "1":
                case "右侧":
                case "右":
                    return WallSide.Right;
                default:
                    return WallSide.Both;
            }
        }

        private static WallType ParseWallType(string text)
        {
            // Unrecognised text gives Vertical, the same value as the default "vertical".
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "raking":
                case "1":
                case "仰斜":
                    return WallType.Raking;
                case "overhanging":
                case "2":
                case "俯斜":
                    return WallType.Overhanging;
                default:
                    return WallType.Vertical;
            }
        }

        /// <summary>
        /// Every layer thickness defaults to 0, so an empty element describes a pavement with no
        /// thickness.
        /// </summary>
        private static PavementStructure ReadPavement(JsonElement element)
        {
            return new PavementStructure
            {
                SurfaceThickness = GetD(element, "surface_thickness", 0),
                BaseThickness = GetD(element, "base_thickness", 0),
                SubbaseThickness = GetD(element, "subbase_thickness", 0)
            };
        }

        /// <summary>
        /// Serialises the stored ditch, walls and pavement. The ditch entry is null when no ditch
        /// is stored, and it reports the Effective* values rather than the raw inputs.
        /// </summary>
        private static void WriteRoadExtras(Dictionary<string, object> target, AlignmentRecord record)
        {
            target["ditch"] = record.Ditch == null ? null : new Dictionary<string, object>
            {
                ["shape"] = record.Ditch.Shape.ToString().ToLowerInvariant(),
                ["shape_text"] = RoadDitch.ShapeName(record.Ditch.Shape),
                ["enabled"] = record.Ditch.Enabled,
                ["bottom_width"] = record.Ditch.EffectiveBottomWidth,
                ["depth"] = record.Ditch.Depth,
                ["inner_slope"] = record.Ditch.EffectiveInnerSlope,
                ["outer_slope"] = record.Ditch.EffectiveOuterSlope,
                ["shoulder_gap"] = record.Ditch.ShoulderGap,
                ["section_area"] = record.Ditch.SectionArea,
                ["horizontal_extent"] = record.Ditch.HorizontalExtent
            };

            // Side and wall type are written back as the English words that ParseWallSide and
            // ParseWallType accept, so the output can be fed back in. Length is ToStation −
            // FromStation only for valid walls and 0 otherwise.
            target["retaining_walls"] = record.RetainingWalls.Select(wall => new Dictionary<string, object>
            {
                ["from_station"] = wall.FromStation,
                ["to_station"] = wall.ToStation,
                ["side"] = wall.Side == WallSide.Left ? "left" : wall.Side == WallSide.Right ? "right" : "both",
                ["wall_type"] = wall.WallType == WallType.Raking ? "raking" : wall.WallType == WallType.Overhanging ? "overhanging" : "vertical",
                ["top_width"] = wall.TopWidth,
                ["height"] = wall.Height,
                ["foundation_depth"] = wall.FoundationDepth,
                ["foundation_projection"] = wall.FoundationProjection,
                ["wall_width"] = wall.WallWidth,
                ["length"] = wall.IsValid ? wall.ToStation - wall.FromStation : 0.0
            }).ToList();

            target["retaining_wall_length"] = RetainingWalls.TotalLength(record.RetainingWalls);

            // The pavement object is always present. A missing Pavement gives four zeros instead
            // of null.
            target["pavement"] = new Dictionary<string, object>
            {
                ["surface_thickness"] = record.Pavement?.SurfaceThickness ?? 0,
                ["base_thickness"] = record.Pavement?.BaseThickness ?? 0,
                ["subbase_thickness"] = record.Pavement?.SubbaseThickness ?? 0,
                ["total_thickness"] = record.Pavement?.TotalThickness ?? 0
            };
            target["pavement_total_thickness"] = record.Pavement?.TotalThickness ?? 0;
        }

        /// <summary>
        /// ground_mode: tin（地面模型里插值）| flat（默认，ground_z 常量）| cross（中心+横坡）。
        /// 只有 tin 模式会通过 terrainId 上报具体地形 ID。
        /// </summary>
        private static Func<double, double, double> ReadGroundFunction(
            JsonElement args, HorizontalAlignment horizontal, out string mode,
            out string terrainId, out string error)
        {
            // Modes are compared case-insensitively, and any mode other than tin or cross falls
            // through to flat instead of raising an error.
            mode = GetS(args, "ground_mode", "flat");
            terrainId = null;
            error = null;
            if (string.Equals(mode, "tin", StringComparison.OrdinalIgnoreCase))
            {
                GroundModel model = ResolveGroundModel(args, horizontal, out terrainId, out error);
                if (model == null)
                {
                    return null;
                }

                // The lambda captures the model, so every call interpolates on the resolved
                // terrain at that station and offset.
                return (station, offset) => model.At(station, offset);
            }

            if (string.Equals(mode, "cross", StringComparison.OrdinalIgnoreCase))
            {
                double center = GetD(args, "ground_z", 95.0);
                double slope = GetD(args, "ground_slope_pct", 0) / 100.0;
                // The ground is a plane tilted across the road and the same at every station. With
                // ground_z 95, ground_slope_pct 2 and offset 10, the result is 95 + 10 × 0.02 =
                // 95.2.
                return (station, offset) => center + offset * slope;
            }

            double elevation = GetD(args, "ground_z", 95.0);
            // Flat mode ignores both arguments and returns ground_z for every point.
            return (station, offset) => elevation;
        }

        /// <summary>
        /// Draws one frame per computed cross section. Superelevation is always built here
        /// (ignore_superelevation is not read), and it is passed as null when the profile has no
        /// entries.
        /// </summary>
        private object AlignmentSectionDraw(JsonElement args)
        {
            AlignmentRecord record;
            HorizontalAlignment horizontal;
            VerticalAlignment vertical;
            string error;
            if (ResolveAlignment(args, out record, out horizontal, out vertical, out error) == null)
            {
                return AlignmentError(error);
            }

            Database db = AlignmentDatabase();
            // The document is checked before any computation so that a closed drawing fails fast;
            // tin mode also checks it again inside ResolveGroundModel.
            if (db == null)
            {
                return AlignmentError("没有打开的文档");
            }

            RoadSectionTemplate template = ReadSectionTemplate(args);
            if (template == null)
            {
                return AlignmentError("half_width 必须大于 0");
            }

            string mode;
            string terrainId;
            string cellError;
            Func<double, double, double> groundAt = ReadGroundFunction(args, horizontal, out mode, out terrainId, out cellError);
            if (groundAt == null)
            {
                return AlignmentError(cellError);
            }

            double interval = GetD(args, "interval", 20);
            CrossSectionProfile crossSections = record.BuildCrossSections(horizontal,
                template.CrownSlope, template.HalfWidth);
            RoadExtras extras = record.BuildRoadExtras();
            RoadEarthworkResult earthwork = RoadEarthwork.Run(template, horizontal, vertical,
                groundAt, interval, record.CreateConverter(),
                crossSections.HasAny ? crossSections : null, extras);
            // With no sections there is nothing to lay out, so the call fails before any sheet is
            // built or written.
            if (earthwork.Sections.Count == 0)
            {
                return AlignmentError("没有取到任何断面");
            }

            var options = new SectionDrawingOptions
            {
                HorizontalScale = GetD(args, "hscale", 200),
                VerticalScale = GetD(args, "vscale", 200),
                FrameWidth = GetD(args, "frame_width", 120),
                FrameHeight = GetD(args, "frame_height", 70),
                Columns = Math.Max(1, AlignmentInt(args, "columns", 2))
            };
            StationConverter converter = record.CreateConverter();
            DrawingSheet sheet;
            try
            {
                // Station labels are converted to display stations by the record's converter and
                // then formatted, so equations in the converter appear in the frame titles.
                sheet = SectionDrawing.BuildSheet(earthwork.Sections, options, record.Name,
                    station => AlignmentMath.FormatStation(converter.ToDisplay(station)));
            }
            catch (ArgumentException ex)
            {
                return AlignmentError("出图参数不合法：" + ex.Message);
            }

            double originX = GetD(args, "origin_x", 0);
            double originY = GetD(args, "origin_y", 0);
            DrawingWriteResult write = WriteDrawingSheet(db, sheet, originX, originY, out error);
            if (write == null)
            {
                return AlignmentError(error);
            }

            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["drawing"] = "section",
                ["sections"] = earthwork.Sections.Count,
                ["interval"] = interval,
                ["ground_mode"] = terrainId != null ? "tin" : mode,
                ["terrain_id"] = terrainId,
                ["total_fill"] = earthwork.TotalFill,
                ["total_cut"] = earthwork.TotalCut,
                ["missing_ground_sections"] = earthwork.MissingGroundSections,
                ["hscale"] = options.HorizontalScale,
                ["vscale"] = options.VerticalScale,
                ["columns"] = options.Columns,
                ["frame_width"] = options.FrameWidth,
                ["frame_height"] = options.FrameHeight,
                ["sheet_width"] = sheet.Width,
                ["sheet_height"] = sheet.Height,
                ["frames"] = sheet.Frames.Count,
                ["rows"] = sheet.Frames.Count == 0 ? 0 : sheet.Frames.Max(frame => frame.Row) + 1,
                ["primitive_count"] = sheet.Primitives.Count,
                ["entity_count"] = write.EntityCount,
                ["skipped"] = write.Skipped,
                ["layers"] = write.Layers,
                ["overflow"] = sheet.Overflow,
                ["bounds"] = write.DescribeBounds(),
                ["warnings"] = sheet.Warnings
            };
        }

        /// <summary>
        /// Draws the longitudinal profile. Crown slope and half-width are read directly rather than
        /// through ReadSectionTemplate, so a non-positive half_width is not rejected here.
        /// </summary>
        private object AlignmentProfileDraw(JsonElement args)
        {
            AlignmentRecord record;
            HorizontalAlignment horizontal;
            VerticalAlignment vertical;
            string error;
            if (ResolveAlignment(args, out record, out horizontal, out vertical, out error) == null)
            {
                return AlignmentError(error);
            }

            Database db = AlignmentDatabase();
            if (db == null)
            {
                return AlignmentError("没有打开的文档");
            }

            string mode;
            string terrainId;
            string cellError;
            Func<double, double, double> groundAt = ReadGroundFunction(args, horizontal, out mode, out terrainId, out cellError);
            if (groundAt == null)
            {
                return AlignmentError(cellError);
            }

            // 地面线：纵断面图画的是中线上的地面高（偏距 0）。
            double interval = GetD(args, "interval", 20);
            // The ground line samples the centreline at offset 0 every interval along the
            // horizontal alignment, whatever the ground mode.
            var ground = ProfileDrawing.SampleGround(horizontal,
                station => groundAt(station, 0.0), interval);

            // 路拱横坡与半宽：按平曲线生成超高横断面。
            double crownSlope = GetD(args, "crown_slope_pct", 2) / 100.0;
            double halfWidth = GetD(args, "half_width", 5);
            // Superelevation is built every time but handed to ProfileDrawing.Build only when
            // HasAny is true.
            CrossSectionProfile cross = record.BuildCrossSections(horizontal, crownSlope, halfWidth);

            var options = new ProfileDrawingOptions
            {
                HorizontalScale = GetD(args, "hscale", 2000),
                VerticalScale = GetD(args, "vscale", 200),
                Width = GetD(args, "width", 420),
                Height = GetD(args, "height", 200),
                StationTick = GetD(args, "station_tick", 20),
                StationLabel = GetD(args, "station_label", 100)
            };

            StationConverter converter = record.CreateConverter();
            DrawingSheet sheet;
            try
            {
                sheet = ProfileDrawing.Build(horizontal, vertical, ground, options,
                    cross.HasAny ? cross : null, converter, record.Name);
            }
            catch (ArgumentException ex)
            {
                return AlignmentError("出图参数不合法：" + ex.Message);
            }

            double originX = GetD(args, "origin_x", 0);
            double originY = GetD(args, "origin_y", 0);
            DrawingWriteResult write = WriteDrawingSheet(db, sheet, originX, originY, out error);
            if (write == null)
            {
                return AlignmentError(error);
            }

            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["drawing"] = "profile",
                ["length"] = horizontal.EndStation - horizontal.StartStation,
                ["ground_points"] = ground.Count,
                ["ground_mode"] = terrainId != null ? "tin" : mode,
                ["terrain_id"] = terrainId,
                ["vertical_curves"] = vertical == null ? 0 : vertical.Curves.Count,
                ["hscale"] = options.HorizontalScale,
                ["vscale"] = options.VerticalScale,
                ["width"] = options.Width,
                ["height"] = options.Height,
                ["sheet_width"] = sheet.Width,
                ["sheet_height"] = sheet.Height,
                ["station_ticks"] = sheet.CountOf("station-tick"),
                ["grade_labels"] = sheet.CountOf("grade-label"),
                ["vertical_curve_labels"] = sheet.CountOf("vertical-curve"),
                ["super_bands"] = sheet.CountOf("super-band"),
                ["table_rows"] = sheet.CountOf("table-row"),
                ["primitive_count"] = sheet.Primitives.Count,
                ["entity_count"] = write.EntityCount,
                ["skipped"] = write.Skipped,
                ["layers"] = write.Layers,
                ["overflow"] = sheet.Overflow,
                ["bounds"] = write.DescribeBounds(),
                ["warnings"] = sheet.Warnings
            };
        }

        /// <summary>把读完的 Drawing IR 写进一个新事务；失败时给一句能看懂的话。</summary>
        private static DrawingWriteResult WriteDrawingSheet(Database database, DrawingSheet sheet,
            double originX, double originY, out string error)
        {
            error = null;
            // Each sheet unit is treated as 0.001 m and converted to drawing units. A metre
            // drawing (MetersPerUnit 1) gives factor 0.001, and a millimetre drawing
            // (MetersPerUnit 0.001) gives 1.
            double factor = 0.001 / ReadUnitContext(database, null).MetersPerUnit;
            try
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    DrawingWriteResult result = DrawingWriter.Write(transaction, database,
                        sheet, new Pt2(originX, originY), factor, "CADQTO-");
                    // Returning without Commit lets the using block dispose the transaction, which
                    // aborts it, so a failed write leaves nothing in the drawing.
                    if (!result.Ok)
                    {
                        error = result.Error;
                        return null;
                    }

                    transaction.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                error = "出图失败：" + ex.GetType().Name + "：" + ex.Message;
                return null;
            }
        }
    }
}
