/*
 * Handles the alignment_* tool calls against design lines kept as XRecords in the active drawing's
 * database, returning a dictionary with ok=true or an AlignmentError result. TryExecuteAlignment
 * routes each tool name to a handler. Every handler first gets the database from
 * AlignmentDatabase. AlignmentPut turns the JSON into an AlignmentRecord and checks it in stages:
 * ditch, walls and pavement first, then break ordering, horizontal geometry, break range,
 * superelevation, widening, wall extent and profile. It writes the record only after all of these
 * pass. Forward, inverse and sample load a record through ResolveAlignment and use the record's
 * StationConverter to map between displayed stations, which include chainage breaks, and
 * continuous lengths along the line.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>
    /// MCP 工具的业务实现。入参 JsonElement。
    /// </summary>
    public sealed partial class McpToolEngine
    {
        private int _changeDepth;
        private string _changeId;

        private const string XlAppName = "CADQTO";

        private const int CmpMaxEntities = 200000;

        /// <summary>
        /// Length slack in metres used by AlignmentPut's station checks. A break whose old station
        /// is only 0.0000005 m above the start station still counts as not greater than it and is
        /// rejected. A break up to 1e-6 m past the line's end is still accepted.
        /// </summary>
        private const double GeomTolLen = 1e-6;
        private const double GeomTolAng = 1e-9;
        private const double GeomTolDet = 1e-12;
        private const double GeomMaxExtend = 1e6;
        private const double GeomTwoPi = 2.0 * Math.PI;

        /// <summary>
        /// Combines the nine LayerStateMasks flags from visibility, freeze and lock through
        /// transparency into one mask.
        /// </summary>
        private const LayerStateMasks LayerStateGlobalMask =
            LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Locked | LayerStateMasks.Plot |
            LayerStateMasks.Color | LayerStateMasks.LineType | LayerStateMasks.LineWeight |
            LayerStateMasks.PlotStyle | LayerStateMasks.Transparency;

        private const string FixtureLayer = "CADQTO_TEST";

        /// <summary>
        /// Static, so every McpToolEngine instance shares this one counter.
        /// </summary>
        private static int _snapshotSeed;

        // ------------------------------------------------------------
        // 平曲线命令：设计线以 XRecord 形式存在图里，展示线按参数图元化。
        // ------------------------------------------------------------

        /// <summary>
        /// 按工具名分派平曲线工具（<c>alignment_*</c>）。
        /// </summary>
        private bool TryExecuteAlignment(string name, JsonElement? paramsEl, out object result)
        {
            // Cleared first so that a false return always leaves result as null.
            result = null;
            // A false return means this group does not handle the name, for example "layer_list"
            // or an empty name.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("alignment_", StringComparison.Ordinal))
            {
                return false;
            }
            // A missing params value becomes an Undefined JsonElement rather than null.
            // AlignmentPut's ValueKind == Object tests then fail, so every list section is
            // skipped.
            JsonElement p = paramsEl ?? default(JsonElement);
            switch (name)
            {
                case "alignment_list": result = AlignmentList(); return true;
                case "alignment_get": result = AlignmentGet(p); return true;
                case "alignment_put": result = AlignmentPut(p); return true;
                case "alignment_delete": result = AlignmentDelete(p); return true;
                case "alignment_forward": result = AlignmentForward(p); return true;
                case "alignment_inverse": result = AlignmentInverse(p); return true;
                case "alignment_sample": result = AlignmentSample(p); return true;
                case "alignment_earthwork": result = AlignmentEarthwork(p); return true;
                case "alignment_check": result = AlignmentCheck(p); return true;
                case "alignment_tables": result = AlignmentTablesExport(p); return true;
                case "alignment_section_draw": result = AlignmentSectionDraw(p); return true;
                case "alignment_profile_draw": result = AlignmentProfileDraw(p); return true;
                // A name that starts with "alignment_" but is not in the list is also reported as
                // not handled.
                default: return false;
            }
        }

        #region Alignment tools

        /// <summary>读取设计线记录。</summary>
        private object AlignmentList()
        {
            // A null database is reported as having no open document. This is the same first check
            // every handler makes.
            Database db = AlignmentDatabase();
            if (db == null) return AlignmentError("没有打开的文档");
            var items = new List<Dictionary<string, object>>();
            // Records whose geometry fails to build are still listed, marked valid=false with the
            // build error, so a broken record stays visible and can be deleted.
            foreach (AlignmentRecord record in AlignmentStore.ReadAll(db))
            {
                // err is only read when h is null. In that case length falls back to 0 and the
                // error text is reported.
                HorizontalAlignment h = record.BuildHorizontal(out string err);
                items.Add(new Dictionary<string, object>
                {
                    ["id"] = record.Id,
                    ["name"] = record.Name,
                    ["curves"] = record.Curves?.Count ?? 0,
                    ["profile"] = record.Profile?.Count ?? 0,
                    ["breaks"] = record.Breaks?.Count ?? 0,
                    ["superelevations"] = record.SuperElevations?.Count ?? 0,
                    ["widenings"] = record.Widenings?.Count ?? 0,
                    ["ditch"] = record.Ditch != null && record.Ditch.Enabled,
                    ["retaining_walls"] = record.RetainingWalls?.Count ?? 0,
                    ["pavement_thickness"] = record.Pavement?.TotalThickness ?? 0,
                    ["length"] = h?.TotalLength ?? 0,
                    ["start_station"] = record.StartStation,
                    ["display_handle"] = record.DisplayHandle ?? "",
                    ["valid"] = h != null,
                    ["error"] = h == null ? err : null,
                });
            }
            // count equals the number of stored records, including invalid ones.
            return new Dictionary<string, object> { ["ok"] = true, ["count"] = items.Count, ["items"] = items };
        }

        /// <summary>读取单条设计线（参数明细 + 计算结果）。</summary>
        private object AlignmentGet(JsonElement args)
        {
            Database db = AlignmentDatabase();
            if (db == null) return AlignmentError("没有打开的文档");
            // An empty or missing id is rejected before the store is read.
            string id = GetS(args, "id", "");
            if (string.IsNullOrEmpty(id)) return AlignmentError("缺少 id");
            // The store's own error text is passed through unchanged when the id is not found or
            // cannot be read.
            if (!AlignmentStore.TryRead(db, id, out AlignmentRecord record, out string rerr))
            {
                return AlignmentError(rerr);
            }
            // Built only to report length, element count and validity. The stored parameters below
            // are returned even when building fails.
            HorizontalAlignment h = record.BuildHorizontal(out string err);
            var result = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["name"] = record.Name,
                ["start_station"] = record.StartStation,
                ["start_x"] = record.StartX,
                ["start_y"] = record.StartY,
                ["start_azimuth_deg"] = AlignmentMath.RadToDeg(record.StartAzimuth),
                ["tail_length"] = record.TailLength,
                ["profile_start_elevation"] = record.ProfileStartElevation,
                ["chord_tolerance_mm"] = record.ChordTolerance * 1000.0,
                ["max_segment"] = record.MaxSegment,
                ["want_spline"] = record.WantSpline,
                ["display_handle"] = record.DisplayHandle ?? "",
                ["curves"] = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(record.Curves, curve =>
                        (object)new Dictionary<string, object>
                        {
                            // Each point of intersection is echoed with the radius and spiral
                            // values exactly as stored.
                            ["x"] = curve.X,
                            ["y"] = curve.Y,
                            ["radius"] = curve.Radius,
                            ["spiral"] = curve.Spiral,
                        })),
                ["profile"] = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(record.Profile, item =>
                        (object)new Dictionary<string, object>
                        {
                            ["station"] = item.Station,
                            ["elevation"] = item.Elevation,
                            ["radius"] = item.Radius,
                        })),
                ["breaks"] = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(record.Breaks, item =>
                        (object)new Dictionary<string, object>
                        {
                            // Unlike AlignmentPut, this also reports Value and the long/short kind
                            // of each break, which the record holds alongside the two stations.
                            ["new_station"] = item.NewStation,
                            ["old_station"] = item.OldStation,
                            ["value"] = item.Value,
                            ["kind"] = item.IsLongChain ? "长链" : "短链",
                            ["text"] = item.ToString(),
                        })),
                ["superelevations"] = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(record.SuperElevations, item =>
                        (object)new Dictionary<string, object>
                        {
                            // curve_index is the 1-based point-of-intersection number that
                            // AlignmentPut checked against the built curves.
                            ["curve_index"] = item.CurveIndex,
                            ["rate"] = item.Rate,
                            ["runoff_length"] = item.RunoffLength,
                            ["lead_in"] = item.LeadIn,
                            ["shape"] = item.Shape == RunoffShape.Smooth ? "smooth" : "linear",
                        })),
                ["widenings"] = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(record.Widenings, item =>
                        (object)new Dictionary<string, object>
                        {
                            // Shape is written as the text "smooth" or "linear", while
                            // AlignmentPut reads it as an integer (0 = linear).
                            ["curve_index"] = item.CurveIndex,
                            ["width"] = item.Width,
                            ["transition_length"] = item.TransitionLength,
                            ["shape"] = item.Shape == RunoffShape.Smooth ? "smooth" : "linear",
                        })),
                ["total_break_delta"] = record.CreateConverter().TotalDelta,
                ["length"] = h?.TotalLength ?? 0,
                ["element_count"] = h?.Elements.Count ?? 0,
                ["valid"] = h != null,
                ["error"] = h == null ? err : null,
                ["json"] = AlignmentRecordCodec.ToJson(record),
            };
            // Takes the same dictionary so that further entries from the record are added in place
            // before it is returned.
            WriteRoadExtras(result, record);
            return result;
        }

        /// <summary>校验设计线参数并写入 XRecord，返回校验结果。</summary>
        private object AlignmentPut(JsonElement args)
        {
            // Each put replaces the whole record for this id. Nothing from an earlier stored
            // version is merged in.
            Database db = AlignmentDatabase();
            if (db == null) return AlignmentError("没有打开的文档");
            string id = GetS(args, "id", "");
            if (string.IsNullOrEmpty(id)) return AlignmentError("缺少 id");
            // Units are converted on input: azimuth from degrees to radians, and chord tolerance
            // from millimetres to metres (the default 1 mm becomes 0.001). Name falls back to the
            // id and profile start elevation to 100. want_spline is any nonzero integer.
            var record = new AlignmentRecord
            {
                Id = id,
                Name = GetS(args, "name", id),
                StartStation = GetD(args, "start_station", 0),
                StartX = GetD(args, "start_x", 0),
                StartY = GetD(args, "start_y", 0),
                StartAzimuth = AlignmentMath.DegToRad(GetD(args, "start_azimuth_deg", 0)),
                TailLength = GetD(args, "tail_length", 0),
                ProfileStartElevation = GetD(args, "profile_start_elevation", 100),
                ChordTolerance = GetD(args, "chord_tolerance_mm", 1) / 1000.0,
                MaxSegment = GetD(args, "max_segment", 20),
                WantSpline = AlignmentInt(args, "want_spline", 0) != 0,
            };
            // A curves value that is not an array is ignored silently. The two-point check further
            // down then reports the problem.
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("curves", out JsonElement curves)
                && curves.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in curves.EnumerateArray())
                {
                    record.Curves.Add(new AlignmentPiRecord
                    {
                        X = GetD(item, "x", 0),
                        Y = GetD(item, "y", 0),
                        Radius = GetD(item, "radius", 0),
                        Spiral = GetD(item, "spiral", 0),
                    });
                }
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("profile", out JsonElement profile)
                && profile.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in profile.EnumerateArray())
                {
                    record.Profile.Add(new VerticalPiRecord
                    {
                        Station = GetD(item, "station", 0),
                        Elevation = GetD(item, "elevation", 0),
                        Radius = GetD(item, "radius", 0),
                    });
                }
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("breaks", out JsonElement breaks)
                && breaks.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in breaks.EnumerateArray())
                {
                    // Only the two stations are read from input. The value and long/short kind
                    // shown by alignment_get are not taken from the request.
                    record.Breaks.Add(new StationBreakRecord
                    {
                        NewStation = GetD(item, "new_station", 0),
                        OldStation = GetD(item, "old_station", 0),
                    });
                }
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("superelevations", out JsonElement superelevations)
                && superelevations.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in superelevations.EnumerateArray())
                {
                    record.SuperElevations.Add(new SuperElevationRecord
                    {
                        CurveIndex = AlignmentInt(item, "curve_index", 0),
                        Rate = GetD(item, "rate", 0),
                        RunoffLength = GetD(item, "runoff_length", 0),
                        LeadIn = GetD(item, "lead_in", 0),
                        Shape = AlignmentInt(item, "shape", 0) == 0 ? RunoffShape.Linear : RunoffShape.Smooth,
                    });
                }
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("widenings", out JsonElement widenings)
                && widenings.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in widenings.EnumerateArray())
                {
                    record.Widenings.Add(new WideningRecord
                    {
                        CurveIndex = AlignmentInt(item, "curve_index", 0),
                        Width = GetD(item, "width", 0),
                        TransitionLength = GetD(item, "transition_length", 0),
                        Shape = AlignmentInt(item, "shape", 0) == 0 ? RunoffShape.Linear : RunoffShape.Smooth,
                    });
                }
            }
            // The ditch, walls and pavement are checked as soon as they are read. Their errors are
            // therefore reported before any missing-curve or break error.
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("ditch", out JsonElement ditchEl)
                && ditchEl.ValueKind == JsonValueKind.Object)
            {
                RoadDitch ditch = ReadDitch(ditchEl);
                string problem = ditch.Validate();
                if (problem != null) return AlignmentError($"边沟参数不成立：{problem}");
                record.SetDitch(ditch);
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("retaining_walls", out JsonElement wallsEl)
                && wallsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in wallsEl.EnumerateArray())
                {
                    record.RetainingWalls.Add(ReadRetainingWall(item));
                }
                // All walls are checked together, but only the first problem found is returned.
                List<string> wallProblems = RetainingWalls.FindProblems(record.RetainingWalls);
                if (wallProblems.Count > 0) return AlignmentError($"挡墙参数不成立：{wallProblems[0]}");
            }
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("pavement", out JsonElement pavementEl)
                && pavementEl.ValueKind == JsonValueKind.Object)
            {
                PavementStructure pavement = ReadPavement(pavementEl);
                string problem = pavement.Validate();
                if (problem != null) return AlignmentError($"路面结构层参数不成立：{problem}");
                record.Pavement = pavement;
            }
            // Two points of intersection is the minimum. A single point cannot give a direction.
            if (record.Curves.Count < 2)
            {
                return AlignmentError("curves 至少要有两个交点（最后一个用于定向）");
            }
            // Without start_azimuth_deg the line starts toward its first PI, as 平曲线 takes the
            // direction of its first two vertices.
            if (!args.TryGetProperty("start_azimuth_deg", out _))
                record.StartAzimuth = AlignmentMath.AzimuthBetween(new Pt2(record.StartX, record.StartY), new Pt2(record.Curves[0].X, record.Curves[0].Y));
            // Breaks are checked in input order and are never sorted. With start station 0, old
            // stations 500 then 1200 pass. 500 then 500 fails as not increasing, and 0 fails as
            // not beyond the start.
            var breakOldStations = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(record.Breaks, item => item.OldStation));
            for (int i = 0; i < breakOldStations.Count; i++)
            {
                if (breakOldStations[i] <= record.StartStation + GeomTolLen)
                {
                    return AlignmentError($"断链 {i + 1} 的老桩号必须大于起点桩号");
                }
                if (i > 0 && breakOldStations[i] <= breakOldStations[i - 1] + GeomTolLen)
                {
                    return AlignmentError($"断链 {i + 1} 的老桩号未递增（请检查是否敲反）");
                }
            }
            // The horizontal line is built only after the break ordering passes, because the
            // checks that follow need its total length and curve list.
            HorizontalAlignment h = record.BuildHorizontal(out string err);
            if (h == null) return AlignmentError($"平曲线参数不成立：{err}");
            StationConverter converter = record.CreateConverter();
            for (int i = 0; i < record.Breaks.Count; i++)
            {
                // Each break's old station is mapped to a continuous distance from the start,
                // which must fall within [0, TotalLength]. On a 2000 m line, a break that maps to
                // 2150 m is rejected.
                double continuousStation = converter.ToContinuous(record.Breaks[i].OldStation) - h.StartStation;
                if (continuousStation < -GeomTolLen || continuousStation > h.TotalLength + GeomTolLen)
                {
                    return AlignmentError($"断链 {i + 1} 超出线路范围：连续里程 {continuousStation:0.###} m，" +
                                          $"全长 {h.TotalLength:0.###} m");
                }
            }
            foreach (SuperElevationRecord se in record.SuperElevations)
            {
                int curveIndex = se.CurveIndex;
                // curve_index is 1-based and counts every point of intersection in h.Curves,
                // including the orienting one. With 4 points the valid range is 1 to 4.
                if (curveIndex < 1 || curveIndex > h.Curves.Count)
                {
                    return AlignmentError($"超高：交点序号 {curveIndex} 越界（有效 1~{h.Curves.Count}）");
                }
                // The point must carry an actual curve. A point without one gives no curve to
                // bank.
                if (!h.Curves[curveIndex - 1].HasCurve)
                {
                    return AlignmentError($"超高：交点 {curveIndex} 未设平曲线，超高无意义");
                }
                // Rate is a cross slope in percent. Both -15 and 15 pass, and 15.1 fails.
                if (Math.Abs(se.Rate) > 15.0)
                {
                    return AlignmentError($"超高：交点 {curveIndex} 横坡 {se.Rate}% 超出合理范围（|i| ≤ 15%）");
                }
                if (se.RunoffLength < 0 || se.LeadIn < 0)
                {
                    return AlignmentError($"超高：交点 {curveIndex} 的过渡长度/提前量不能为负");
                }
            }
            foreach (WideningRecord wd in record.Widenings)
            {
                int curveIndex = wd.CurveIndex;
                if (curveIndex < 1 || curveIndex > h.Curves.Count)
                {
                    return AlignmentError($"加宽：交点序号 {curveIndex} 越界（有效 1~{h.Curves.Count}）");
                }
                if (!h.Curves[curveIndex - 1].HasCurve)
                {
                    return AlignmentError($"加宽：交点 {curveIndex} 未设平曲线，加宽无意义");
                }
                // Width is in metres, and both 0 and 10 are inclusive limits.
                if (wd.Width < 0 || wd.Width > 10.0)
                {
                    return AlignmentError($"加宽：交点 {curveIndex} 加宽值 {wd.Width} m 超出合理范围（0~10 m）");
                }
            }
            foreach (RetainingWallRecord wall in record.RetainingWalls)
            {
                // Walls are compared with the built line's station range, using the same
                // tolerance, so a wall may end exactly at the end station.
                if (wall.FromStation < h.StartStation - GeomTolLen || wall.ToStation > h.EndStation + GeomTolLen)
                {
                    return AlignmentError(
                        $"挡墙 {AlignmentMath.FormatStation(wall.FromStation)}~{AlignmentMath.FormatStation(wall.ToStation)} 超出线路范围" +
                        $"（{AlignmentMath.FormatStation(h.StartStation)}~{AlignmentMath.FormatStation(h.EndStation)}）");
                }
            }
            // The vertical profile is checked only when points were given. An empty profile is
            // stored without a vertical check.
            if ((record.Profile?.Count ?? 0) > 0 && record.BuildVertical(out string verr) == null)
            {
                return AlignmentError($"纵曲线参数不成立：{verr}");
            }
            // The record is written only after every check has passed, so a failed put never
            // leaves a partial record in the drawing.
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                AlignmentStore.Write(tx, db, record);
                tx.Commit();
            }
            // Only the XRecord changes here. The drawn display line is left as it is until XLREB
            // is run, as the hint says.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["length"] = h.TotalLength,
                ["element_count"] = h.Elements.Count,
                ["hint"] = "参数已写入 XRecord；执行命令 XLREB 重建图上的展示线",
            };
        }

        /// <summary>删除设计线（仅 XRecord）。</summary>
        private object AlignmentDelete(JsonElement args)
        {
            // Removes only the stored record. Any display entity named by its handle stays in the
            // drawing.
            Database db = AlignmentDatabase();
            if (db == null) return AlignmentError("没有打开的文档");
            string id = GetS(args, "id", "");
            if (string.IsNullOrEmpty(id)) return AlignmentError("缺少 id");
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                // removed is false when no record had this id. The transaction is still committed
                // and the result reports ok=false.
                bool removed = AlignmentStore.Remove(tx, db, id);
                tx.Commit();
                return new Dictionary<string, object> { ["ok"] = removed, ["id"] = id };
            }
        }

        /// <summary>桩号+偏距 → 坐标/方位角/高程。</summary>
        private object AlignmentForward(JsonElement args)
        {
            // ResolveAlignment returns null on failure and otherwise fills the record, the
            // horizontal line and the vertical line. The vertical line may be null.
            if (ResolveAlignment(args, out AlignmentRecord record,
                out HorizontalAlignment h, out VerticalAlignment v, out string rerr) == null)
            {
                return AlignmentError(rerr);
            }
            // station is a displayed station that includes breaks. The converter passed to Forward
            // maps it to a continuous distance.
            double s = GetD(args, "station", 0);
            double offset = GetD(args, "offset", 0);
            // offset is a signed distance across the line at that station. Missing values default
            // to 0, which gives the centreline point at station 0.
            StationOffsetPoint r = StationOffset.Forward(h, v, s, offset, record.CreateConverter());
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["station"] = r.Station,
                ["offset"] = r.Offset,
                ["x"] = r.Point.X,
                ["y"] = r.Point.Y,
                ["z"] = r.Elevation,
                ["azimuth_deg"] = AlignmentMath.RadToDeg(r.Azimuth),
                ["on_alignment"] = r.OnAlignment,
                ["station_text"] = AlignmentMath.FormatStation(r.Station),
            };
        }

        /// <summary>坐标 → 桩号+偏距。</summary>
        private object AlignmentInverse(JsonElement args)
        {
            if (ResolveAlignment(args, out AlignmentRecord record,
                out HorizontalAlignment h, out VerticalAlignment v, out string rerr) == null)
            {
                return AlignmentError(rerr);
            }
            // NaN is the default because 0 is a valid coordinate. Only NaN can show that a value
            // was left out.
            double x = GetD(args, "x", double.NaN);
            double y = GetD(args, "y", double.NaN);
            if (double.IsNaN(x) || double.IsNaN(y))
            {
                return AlignmentError("缺少 x / y");
            }
            // distance is returned through the out parameter. Like offset, it comes from the
            // inverse projection of the point onto the line.
            StationOffsetPoint r = StationOffset.Inverse(h, v, new Pt2(x, y), out double distance, record.CreateConverter());
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["station"] = r.Station,
                ["offset"] = r.Offset,
                ["distance"] = distance,
                ["z"] = r.Elevation,
                ["azimuth_deg"] = AlignmentMath.RadToDeg(r.Azimuth),
                ["on_alignment"] = r.OnAlignment,
                ["station_text"] = AlignmentMath.FormatStation(r.Station),
            };
        }

        /// <summary>按桩距采样（最多 limit 个点）。</summary>
        private object AlignmentSample(JsonElement args)
        {
            if (ResolveAlignment(args, out AlignmentRecord record,
                out HorizontalAlignment h, out VerticalAlignment v, out string rerr) == null)
            {
                return AlignmentError(rerr);
            }
            // interval defaults to 20 and limit to 500 points.
            double interval = GetD(args, "interval", 20);
            int limit = AlignmentInt(args, "limit", 500);
            StationConverter converter = record.CreateConverter();
            var items = new List<Dictionary<string, object>>();
            // Sample yields continuous distances. These are converted for display, while elevation
            // is looked up with the continuous value s.
            foreach ((double s, AlignmentPoint pt) in h.Sample(interval, true))
            {
                items.Add(new Dictionary<string, object>
                {
                    ["station"] = converter.ToDisplay(s),
                    ["x"] = pt.Point.X,
                    ["y"] = pt.Point.Y,
                    ["z"] = v?.ElevationAt(s) ?? 0.0,
                    ["azimuth_deg"] = AlignmentMath.RadToDeg(pt.Azimuth),
                    ["radius"] = double.IsInfinity(pt.Radius) ? 0.0 : pt.Radius,
                });
                // Sampling stops once limit points are collected. With limit 500, a 20 m interval
                // covers at most about 10 km of line.
                if (items.Count >= limit) break;
            }
            // truncated is true whenever exactly limit points were returned, whether or not any
            // samples remained after them.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["count"] = items.Count,
                ["truncated"] = items.Count >= limit,
                ["items"] = items,
            };
        }
        #endregion
    }
}
